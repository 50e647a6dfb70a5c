/*
 * Renders a prefab on a stage through a camera into a 128-pixel RGBA texture, measures its opaque
 * pixels and builds a centered sprite. Step runs once or twice. When the first frame needs
 * correction, it is kept, its footprint is saved and Step returns false. The next call renders
 * through that footprint's crop and keeps the new frame only if the saved footprint accepts it.
 */
using System;
using UnityEngine;

namespace HarnessPrefabs;

// Renders the hud icon for one catalog entry. When the first frame is
// off-center or poorly sized, a second frame is rendered through a crop.
internal sealed class IconSnapshot : IDisposable
{
	private const int Size = 128;
	private readonly GameObject _stage;
	private readonly Camera _camera;
	private readonly string _path;
	private Texture2D _first;
	private Footprint _original;
	internal GameObject Prefab { get; }

	internal IconSnapshot(GameObject prefab, GameObject stage, Camera camera, string path)
	{
		Prefab = prefab;
		_stage = stage;
		_camera = camera;
		_path = path;
		stage.SetActive(false);
	}

	/// <summary>
	/// Returns true when finished. The sprite stays null if the first frame was fully transparent
	/// or if Sprite.Create gave nothing.
	/// </summary>
	internal bool Step(out Sprite sprite)
	{
		sprite = null;
		Texture2D image = null;
		bool hasPrevious = _first != null;
		try
		{
			try
			{
				image = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
				ReadFrame(image, hasPrevious);
				Footprint footprint = Measure(image.GetPixels32());
				if (!hasPrevious && footprint.Peak == 0)
				{
					HarnessPrefabsPlugin.Log.LogWarning($"Icon render for '{Prefab.name}' was fully transparent; keeping the fallback icon.");
					return true;
				}
				// A rejected refinement stays in image, so the finally destroys it and the first
				// frame is used.
				if (!hasPrevious || _original.Accepts(footprint))
				{
					if (_first != null)
						UnityEngine.Object.Destroy(_first);
					_first = image;
					image = null;
				}
				if (!hasPrevious && footprint.NeedsCorrection)
				{
					_original = footprint;
					return false;
				}
			}
			catch (Exception e) when (hasPrevious)
			{
				// Only the second pass reaches this, and there _first already holds a usable
				// frame; exceptions on the first pass propagate.
				HarnessPrefabsPlugin.Log.LogDebug($"Keeping first snapshot of {Prefab.name}: {e.Message}");
			}
			if (_path != null)
				PrefabIconPng.Write(_path, _first);
			_first.Apply(false, false);
			sprite = Sprite.Create(_first, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
			// The sprite now owns the texture, so Dispose must not destroy it.
			if (sprite != null)
				_first = null;
			return true;
		}
		finally
		{
			if (image != null)
				UnityEngine.Object.Destroy(image);
		}
	}

	private void ReadFrame(Texture2D image, bool refining)
	{
		RenderTexture prevTarget = RenderTexture.active;
		RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 24);
		try
		{
			_camera.targetTexture = rt;
			if (refining)
				_camera.projectionMatrix = _original.Crop * _camera.projectionMatrix;
			_stage.SetActive(true);
			_camera.Render();
			RenderTexture.active = rt;
			image.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
		}
		finally
		{
			_stage.SetActive(false);
			if (refining)
				_camera.ResetProjectionMatrix();
			_camera.targetTexture = null;
			RenderTexture.active = prevTarget;
			RenderTexture.ReleaseTemporary(rt);
		}
	}

	public void Dispose()
	{
		if (_first != null)
			UnityEngine.Object.Destroy(_first);
		UnityEngine.Object.DestroyImmediate(_stage);
	}

	internal static Footprint Measure(Color32[] pixels)
	{
		Footprint f = default;
		int left = Size;
		int bottom = Size;
		int right = -1;
		int top = -1;
		for (int y = 0; y < Size; y++)
		{
			for (int x = 0; x < Size; x++)
			{
				byte alpha = pixels[y * Size + x].a;
				if (alpha > f.Peak)
					f.Peak = alpha;
				// Faint pixels still raise Peak, so only a frame with zero alpha everywhere counts
				// as fully transparent.
				if (alpha <= 12)
					continue;
				if (x < left) left = x;
				if (x > right) right = x;
				if (y < bottom) bottom = y;
				top = y;
				f.Count++;
				if (alpha >= 96)
					f.Solid++;
			}
		}
		if (f.Count > 0)
			f.Bounds = new RectInt(left, bottom, right - left + 1, top - bottom + 1);
		return f;
	}

	internal struct Footprint
	{
		internal RectInt Bounds;
		internal int Count;
		internal int Solid;
		internal byte Peak;
		private int Span => Math.Max(Bounds.width, Bounds.height);
		// The crop puts the longest side on 88% of the frame.
		private float Scale => 0.88f * Size / Span;
		/// <summary>
		/// RectInt xMax is exclusive, so xMin + xMax equals Size for a centered box; xMin 20 and
		/// xMax 108 give an offset of 0.
		/// </summary>
		private bool Centered
			=> Math.Abs(Bounds.xMin + Bounds.xMax - Size) <= 8
				&& Math.Abs(Bounds.yMin + Bounds.yMax - Size) <= 8;
		private bool Fits
			=> Span >= 0.8f * Size && Span <= 0.94f * Size && Centered
				&& Bounds.xMin > 0 && Bounds.yMin > 0
				&& Bounds.xMax < Size && Bounds.yMax < Size;
		/// <summary>
		/// Tiny or sparse footprints, and those with fewer than 8 solid pixels or under a quarter
		/// of them solid, are never corrected.
		/// </summary>
		internal bool NeedsCorrection
			=> Span >= 6 && Solid >= 8 && Solid * 4 >= Count && !Fits;
		internal Matrix4x4 Crop
		{
			get
			{
				Matrix4x4 m = Matrix4x4.identity;
				float s = Scale;
				m.m00 = m.m11 = s;
				// This moves the box centre to the middle. In clip space the centre sits at (xMin
				// + xMax - Size)/Size, which is then scaled by s and negated. For example, xMin 10,
				// xMax 50 and a 40-pixel span give s 2.816 and an offset of 1.496, which moves the
				// centre from -0.53 to 0.
				m.m03 = s * (Size - Bounds.xMin - Bounds.xMax) / Size;
				m.m13 = s * (Size - Bounds.yMin - Bounds.yMax) / Size;
				return m;
			}
		}
		// A refinement that drifts off-patch must not replace a believable one.
		internal bool Accepts(Footprint next)
		{
			if (!next.Fits)
				return false;
			float s = Scale;
			// The expected box is the first frame's box times the crop scale, within 12.5% or 6
			// pixels. The pixel count must fall between 60% and 160% of Count times s squared.
			float expectW = Bounds.width * s;
			float expectH = Bounds.height * s;
			float expectArea = Count * s * s;
			return Math.Abs(next.Bounds.width - expectW) <= Math.Max(6f, expectW * 0.125f)
				&& Math.Abs(next.Bounds.height - expectH) <= Math.Max(6f, expectH * 0.125f)
				&& next.Count >= expectArea * 0.6f
				&& next.Count <= expectArea * 1.6f
				&& next.Solid >= 8;
		}
	}
}
