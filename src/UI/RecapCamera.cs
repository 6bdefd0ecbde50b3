/*
 * Borrows the main camera to orbit a unit and then gives it back. Take records the camera's
 * starting pose and sizes the orbit from the unit's bounds. It starts the yaw at the camera's
 * current bearing to the pivot and disables the camera-control behaviours on the camera's root.
 * Tick is called each frame to move along the orbit, blended from the start pose by Blend. Restore
 * puts the pose back and re-enables only the behaviours that Take disabled; after Restore, Tick
 * does nothing.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
	public sealed class RecapCamera
	{
		
		private static RecapTuning T
		{
			get
			{
				return RecapTuning.Current;
			}
		}

		
		public static Camera MainCamera()
		{
			MainCam instance = MainCam.instance;
			// Camera.main is used when MainCam or its camera is unavailable.
			if (!(instance != null) || !(instance.m_camera != null))
			{
				return Camera.main;
			}
			return instance.m_camera;
		}

		
		public static RecapCamera Take(Camera cam, Vector3 focus, Unit focusUnit)
		{
			if (cam == null)
			{
				return null;
			}
			RecapCamera recapCamera = new RecapCamera
			{
				camTransform = cam.transform
			};
			recapCamera.startPos = cam.transform.position;
			recapCamera.startRot = cam.transform.rotation;
			recapCamera.focus = focus;
			recapCamera.focusUnit = focusUnit;
			recapCamera.Recompute();
			Vector3 vector = recapCamera.pivot - recapCamera.startPos;
			// Atan2 of x over z times 57.29578 turns the direction to the pivot into a heading in
			// degrees, so the orbit begins behind the camera's current view. If the camera sits on
			// the pivot, the yaw is zero.
			recapCamera.yaw = ((vector.sqrMagnitude > 0.0001f) ? (Mathf.Atan2(vector.x, vector.z) * 57.29578f) : 0f);
			recapCamera.DisableRig(cam.transform.root);
			return recapCamera;
		}

		
		public void Recompute()
		{
			float num = RecapCamera.UnitSize(this.focusUnit);
			this.pivot = this.focus + Vector3.up * (num * T.PivotHeightFrac);
			// Max keeps the clamp range valid when the tuning sets MaxRadius below MinRadius, so
			// MinRadius wins.
			this.radius = Mathf.Clamp(num * T.RadiusPerSize, T.MinRadius, Mathf.Max(T.MinRadius, T.MaxRadius));
		}

		
		private void DisableRig(Transform root)
		{
			Behaviour[] componentsInChildren = root.GetComponentsInChildren<Behaviour>(true);
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				Behaviour behaviour = componentsInChildren[i];
				// Only behaviours that are currently enabled are recorded, so Restore never
				// switches on one that was off before.
				if (!(behaviour == null) && behaviour.enabled && (behaviour is CameraMovement || behaviour is MouseLook || behaviour is CameraSmoothing || behaviour is CameraMovementZoomIn || behaviour is CamGrab))
				{
					CameraMovement cameraMovement = behaviour as CameraMovement;
					if (cameraMovement != null)
					{
						cameraMovement.Velocity = Vector3.zero;
					}
					behaviour.enabled = false;
					this.disabled.Add(behaviour);
				}
			}
		}

		
		private static float UnitSize(Unit unit)
		{
			if (unit == null)
			{
				return T.DefaultSize;
			}
			bool flag = false;
			Bounds bounds = default(Bounds);
			foreach (Renderer renderer in unit.GetComponentsInChildren<Renderer>())
			{
				if (!(renderer == null) && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
				{
					if (!flag)
					{
						bounds = renderer.bounds;
						flag = true;
					}
					else
					{
						bounds.Encapsulate(renderer.bounds);
					}
				}
			}
			if (!flag)
			{
				return T.DefaultSize;
			}
			// The bounds diagonal is clamped to between 1 and 12, so very small or very large
			// units still get a usable pivot and radius.
			return Mathf.Clamp(bounds.size.magnitude, 1f, 12f);
		}

		
		public void Tick(float unscaledDt)
		{
			if (this.camTransform == null)
			{
				return;
			}
			this.yaw += T.OrbitDegPerSec * unscaledDt;
			// The view direction comes from the yaw and the fixed elevation; the camera sits
			// radius units back from the pivot along it.
			Vector3 a = Quaternion.Euler(T.ElevationDeg, this.yaw, 0f) * Vector3.forward;
			Vector3 a2 = this.pivot - a * this.radius;
			Quaternion b = Quaternion.LookRotation(a, Vector3.up);
			// With Blend at 0 the start pose is kept, at 1 the camera is fully on the orbit, and
			// at 0.5 it sits halfway in both position and rotation.
			float t = Mathf.Clamp01(this.Blend);
			this.camTransform.SetPositionAndRotation(Vector3.Lerp(this.startPos, a2, t), Quaternion.Slerp(this.startRot, b, t));
		}

		
		public void Restore()
		{
			if (this.camTransform != null)
			{
				this.camTransform.SetPositionAndRotation(this.startPos, this.startRot);
			}
			for (int i = 0; i < this.disabled.Count; i++)
			{
				// Behaviours destroyed while disabled are skipped.
				if (this.disabled[i] != null)
				{
					this.disabled[i].enabled = true;
				}
			}
			this.disabled.Clear();
			// Clearing the transform makes later Tick and Restore calls leave the camera alone.
			this.camTransform = null;
		}

		
		private Transform camTransform;

		
		private Vector3 startPos;

		
		private Quaternion startRot;

		
		private Vector3 focus;

		
		private Unit focusUnit;

		
		private Vector3 pivot;

		
		private float radius;

		
		private float yaw;

		
		/// <summary>
		/// The caller sets Blend to ease into the orbit and out again; values outside 0 to 1 are
		/// clamped in Tick.
		/// </summary>
		public float Blend;

		
		private readonly List<Behaviour> disabled = new List<Behaviour>();
	}
}
