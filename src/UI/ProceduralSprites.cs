/*
 * Builds small interface sprites from per-pixel functions and caches them by a string key built
 * from their parameters. Solid, Circle and RoundedRect each describe a pixel's colour or alpha,
 * FromAlpha turns an alpha function into white pixels, and Build fills the texture and wraps it in
 * a sprite. Cached returns the earlier sprite for the same key, so repeated calls share one Sprite
 * instance until Unity destroys it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
	
	public static class ProceduralSprites
	{
		
		public static Sprite Solid(Color color, int size = 1, float pixelsPerUnit = 1f)
		{
			return ProceduralSprites.Cached("solid:" + color.ToString() + ":" + size.ToString() + ":" + pixelsPerUnit.ToString(), () => ProceduralSprites.Build(size, size, Vector4.zero, pixelsPerUnit, (int x, int y) => color));
		}

		
		public static Sprite Circle(int size, float pixelsPerUnit = 100f)
		{
			// Centre and radius are in pixel-index space; for size 8, c is 3.5 and radius is 3.
			float c = ((float)size - 1f) / 2f;
			float radius = (float)size / 2f - 1f;
			return ProceduralSprites.FromAlpha("circle:" + size.ToString(), size, size, Vector4.zero, delegate(int x, int y)
			{
				float d = Mathf.Sqrt(((float)x - c) * ((float)x - c) + ((float)y - c) * ((float)y - c));
				// This gives a one-pixel soft edge: a pixel at distance 3 from the centre gets
				// alpha 0.5, at 2.5 or less it gets 1, and at 3.5 or more it gets 0.
				return Mathf.Clamp01(radius - d + 0.5f);
			}, pixelsPerUnit);
		}

		
		public static Sprite RoundedRect(int size, float cornerPx, float pixelsPerUnit = 100f)
		{
			float half = (float)size / 2f;
			float r = cornerPx;
			return ProceduralSprites.FromAlpha("rounded:" + size.ToString() + ":" + cornerPx.ToString(), size, size, new Vector4(r, r, r, r), delegate(int x, int y)
			{
				// qx and qy measure how far the pixel centre lies past the inner box, which is
				// inset by r on each side.
				float qx = Mathf.Abs((float)x + 0.5f - half) - (half - r);
				float qy = Mathf.Abs((float)y + 0.5f - half) - (half - r);
				// This is the signed distance to the rounded box: negative inside, positive
				// outside, and measured from the corner arc when both qx and qy are positive.
				float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
				return Mathf.Clamp01(0.5f - outside);
			}, pixelsPerUnit);
		}

		
		public static Sprite FromAlpha(string key, int width, int height, Vector4 border, Func<int, int, float> alpha, float pixelsPerUnit = 100f)
		{
			return ProceduralSprites.Cached("alpha:" + key + ":" + pixelsPerUnit.ToString(), () => ProceduralSprites.Build(width, height, border, pixelsPerUnit, (int x, int y) => new Color(1f, 1f, 1f, alpha(x, y))));
		}

		
		private static Sprite Cached(string key, Func<Sprite> make)
		{
			Sprite sprite;
			// The Unity null check also rejects a cached sprite that has been destroyed, so it
			// gets rebuilt and the entry is overwritten.
			if (ProceduralSprites.cache.TryGetValue(key, out sprite) && sprite != null)
			{
				return sprite;
			}
			sprite = make();
			ProceduralSprites.cache[key] = sprite;
			return sprite;
		}

		
		private static Sprite Build(int width, int height, Vector4 border, float pixelsPerUnit, Func<int, int, Color> pixel)
		{
			Texture2D texture2D = new Texture2D(width, height, TextureFormat.RGBA32, false);
			Color[] array = new Color[width * height];
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					// The array is filled row by row from y = 0, which is the order SetPixels
					// expects, with the bottom row first.
					array[i * width + j] = pixel(j, i);
				}
			}
			texture2D.SetPixels(array);
			texture2D.Apply();
			texture2D.filterMode = FilterMode.Bilinear;
			texture2D.wrapMode = TextureWrapMode.Clamp;
			return Sprite.Create(texture2D, new Rect(0f, 0f, (float)width, (float)height), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0u, SpriteMeshType.FullRect, border);
		}

		
		private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
	}
}
