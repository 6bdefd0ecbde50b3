/*
 * Makes a display-only copy of an item prefab: it is cloned while the prefab is inactive, placed
 * at the parent's origin, stripped, then activated. Stripping removes joints, then scripts in
 * repeated passes, then colliders, rigidbodies, effect objects, lights and audio, and finally
 * hands and extra detail levels. It throws if no mesh renderer is left. Because the copy starts
 * inactive, its scripts never receive Awake or OnEnable before they are destroyed.
 */
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Clones an item prefab for use as a preview model, stripped of behaviours, physics, effects and sound.
    public static class ItemModels
    {
        /// <summary>
        /// prefab must not be null. The prefab's own active flag is restored in finally even if
        /// Instantiate throws. The copy's position and rotation are reset relative to parent.
        /// </summary>
        public static GameObject InstantiateForPreview(GameObject prefab, Transform parent, bool stripHands = true)
        {
            bool wasActive = prefab.activeSelf;
            if (wasActive)
            {
                prefab.SetActive(false);
            }
            GameObject model;
            try
            {
                model = UnityEngine.Object.Instantiate(prefab, parent, false);
            }
            finally
            {
                if (wasActive)
                {
                    prefab.SetActive(true);
                }
            }
            model.name = "Model";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            Strip(model, stripHands);
            model.SetActive(true);
            return model;
        }

        private static void Strip(GameObject root, bool stripHands)
        {
            // Joints go first because each requires a Rigidbody, which Unity will not remove while
            // a joint depends on it.
            foreach (Joint joint in root.GetComponentsInChildren<Joint>(true))
            {
                UnityEngine.Object.DestroyImmediate(joint);
            }
            bool loggedStripError = false;
            // A script required by another script cannot be removed while that dependent still
            // exists, so some removals fail on one pass and succeed on a later one. Up to 8 passes
            // run. The loop stops early when no scripts remain or a pass removes none. Only the
            // first failure is logged for each model.
            for (int pass = 0; pass < 8; pass++)
            {
                MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours.Length == 0)
                {
                    break;
                }
                int destroyed = 0;
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(behaviour);
                        destroyed++;
                    }
                    catch (Exception e)
                    {
                        if (!loggedStripError)
                        {
                            Log.Debug("Item model strip (" + root.name + "): " + e.Message);
                        }
                        loggedStripError = true;
                    }
                }
                if (destroyed == 0)
                {
                    break;
                }
            }
            // Colliders and rigidbodies are removed after the scripts that may require them.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            // Each effect removes its whole GameObject, children included. The null check skips
            // effects on children of an object already destroyed in the same loop.
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles != null)
                {
                    DestroyEffectObject(root, particles.gameObject);
                }
            }
            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                if (trail != null)
                {
                    DestroyEffectObject(root, trail.gameObject);
                }
            }
            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                if (line != null)
                {
                    DestroyEffectObject(root, line.gameObject);
                }
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    DestroyEffectObject(root, light.gameObject);
                }
            }
            // Audio sources are removed as single components, so their GameObjects and any meshes
            // on them stay.
            foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (source != null)
                {
                    UnityEngine.Object.DestroyImmediate(source);
                }
            }
            StripHandsAndLods(root, stripHands);
            // A model with nothing visible left is an error, and the exception reaches the caller
            // of InstantiateForPreview.
            if (root.GetComponentInChildren<MeshRenderer>(true) == null && root.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
            {
                throw new Exception("model prefab '" + root.name + "' has no mesh renderer left after stripping");
            }
        }

        // Removes display hands (RightHand*, LeftHand*, *_Alt) and every LOD level but LOD0. Hands only go
        // when some other mesh renderer remains outside the removed objects.
        private static void StripHandsAndLods(GameObject root, bool stripHands)
        {
            // Matches are collected first. A match can be nested inside another match, so both may
            // be listed.
            System.Collections.Generic.List<GameObject> strippedRoots = new System.Collections.Generic.List<GameObject>();
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || child.gameObject == root)
                {
                    continue;
                }
                string name = child.name;
                // Names match case-insensitively. RightHand_L, leftHandGrip and Sword_ALT count as
                // hands. LOD1 and lod2 are extra levels, while LOD0 and LOD0_Main stay.
                bool hand = stripHands
                    && (name.StartsWith("RightHand", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LeftHand", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith("_Alt", StringComparison.OrdinalIgnoreCase));
                bool extraLod = name.StartsWith("LOD", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("LOD0", StringComparison.OrdinalIgnoreCase);
                if (hand || extraLod)
                {
                    strippedRoots.Add(child.gameObject);
                }
            }
            if (strippedRoots.Count == 0)
            {
                return;
            }
            // Counts mesh and skinned mesh renderers that lie outside every collected object.
            int looseRenderers = 0;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                bool insideStripped = false;
                foreach (GameObject strippedRoot in strippedRoots)
                {
                    if (renderer.transform == strippedRoot.transform || renderer.transform.IsChildOf(strippedRoot.transform))
                    {
                        insideStripped = true;
                        break;
                    }
                }
                if (!insideStripped)
                {
                    looseRenderers++;
                }
            }
            foreach (GameObject strippedRoot in strippedRoots)
            {
                // An object nested in one destroyed earlier in this loop is already gone and
                // compares as null.
                if (strippedRoot == null)
                {
                    continue;
                }
                bool lod = strippedRoot.name.StartsWith("LOD", StringComparison.OrdinalIgnoreCase);
                // LOD levels always go. Example: a blade mesh plus RightHand gives one loose
                // renderer, so the hand goes too; a model made only of a LeftHand object keeps it.
                if (looseRenderers > 0 || lod)
                {
                    UnityEngine.Object.DestroyImmediate(strippedRoot);
                }
            }
        }

        /// <summary>
        /// Removes the whole GameObject carrying an effect, including its children, unless that
        /// object is the root.
        /// </summary>
        private static void DestroyEffectObject(GameObject root, GameObject go)
        {
            if (go == null)
            {
                return;
            }
            if (go == root)
            {
                // The prefab root itself carries the effect: destroying it would destroy the model, so only
                // its components other than the transform and mesh rendering go.
                foreach (Component component in go.GetComponents<Component>())
                {
                    if (!(component is Transform) && !(component is MeshFilter) && !(component is MeshRenderer) && !(component is SkinnedMeshRenderer))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
                return;
            }
            UnityEngine.Object.DestroyImmediate(go);
        }
    }
}
