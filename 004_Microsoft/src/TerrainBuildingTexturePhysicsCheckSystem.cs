/*
 * Decides whether a world position is buildable by projecting it through a stored view-projection
 * matrix into a baked top-down mask texture and reading the red channel there. The texture, matrix
 * and clip-plane values are hidden serialized fields that this code only reads. While no texture
 * is assigned, every position counts as valid.
 */
using UnityEngine;
using UnityEngine.Rendering;

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.StayAlwaysActive }, true, "", false, true)]
public class TerrainBuildingTexturePhysicsCheckSystem : UnitySingleton<TerrainBuildingTexturePhysicsCheckSystem>
{
	[SerializeField] private int textureSize = 1024;
	[SerializeField] private float orthoSize = 1000;
	[SerializeField] private float height = 1000;

	[SerializeField, HideInInspector] private Texture2D bakedTexture;
	[SerializeField, HideInInspector] private Matrix4x4 vpMatrix;
	[SerializeField, HideInInspector] private float nearClipPlaneBaked;
	[SerializeField, HideInInspector] private float farClipPlaneBaked;

	[SerializeField] private TerrainLayer[] ignoreLayers;

	public bool IsAreaValid(Vector3 worldPosition)
	{
		if (bakedTexture == null)
		{
			return true;
		}

		// Flattening y makes the answer depend only on the horizontal position, not on height.
		worldPosition.y = 0;
		Vector4 screenPos = vpMatrix.MultiplyPoint(worldPosition);
		if (screenPos.w == -1)
		{
			return true;
		}

		// Maps projected coordinates from -1..1 to pixels; with textureSize 1024, x = 0 becomes
		// 512 and x = -1 becomes 0.
		screenPos.x = ((screenPos.x * 0.5f) + 0.5f) * textureSize;
		screenPos.y = ((screenPos.y * 0.5f) + 0.5f) * textureSize;
		Vector2 p = new Vector2(screenPos.x, screenPos.y);
		Vector2Int p2 = new Vector2Int((int)p.x, (int)p.y);
		p2.x = Mathf.Clamp(p2.x, 0, textureSize);
		p2.y = Mathf.Clamp(p2.y, 0, textureSize);
		bool bOutsideBounds = p2.x < 0 || p2.x >= textureSize || p2.y < 0 || p2.y >= textureSize;

		// Positions that fall outside the texture count as valid; inside it, a red value of at
		// least 0.5 marks the spot as buildable.
		return bOutsideBounds || !bakedTexture || bakedTexture.GetPixel(p2.x, p2.y).r >= 0.5f;
	}

	// Reverses the pixel mapping of IsAreaValid: pixel 512 of a 1024-wide texture gives 0.5, then
	// 0, then 0, before the inverse matrix returns a world point at depth 0.
	private Vector3 TextureToWorldPos(Vector2Int screen, Matrix4x4 vpInvMatrix, Texture texture)
	{
		Vector3 p = new Vector3(screen.x, screen.y, 0);
		p.x /= texture.width;
		p.y /= texture.height;
		p.x -= 0.5f;
		p.y -= 0.5f;
		p.x /= 0.5f;
		p.y /= 0.5f;
		return vpInvMatrix.MultiplyPoint(p);
	}

	public int GetTextureSize()
	{
		return textureSize;
	}

	public float GetOrthoSize()
	{
		return orthoSize;
	}

	public float GetHeight()
	{
		return height;
	}
}
