using UnityEngine;


#if UNITY_EDITOR
using UnityEditor;
#endif
using HawkNetworking;

[DisallowMultipleComponent]
[ExecuteAlways]
[ExecuteInEditMode]
public class CharacterFace : HawkNetworkSubBehaviour
{
    [SerializeField]
    private int faceIndex = 0;

    [SerializeField]
    private CharacterFaceCurvesData curvesData;

    private CharacterCustomize characterCustomize;
    private CharacterFaceState currentFaceState;

    private static int Shader_PropertyID_TileID = Shader.PropertyToID("_TileIndex");

    private int previousTileID = -1;
    private float offsetTime;

    void Start()
    {
        characterCustomize = GetComponent<CharacterCustomize>();
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterCustomize = GetComponent<CharacterCustomize>();
        offsetTime = UnityEngine.Random.Range(0.0f, 100.0f);
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    private void Update()
    {
        UpdateState();
    }

    private void UpdateState()
    {
        float time = Time.time + offsetTime;

        switch (currentFaceState)
        {
            case CharacterFaceState.CloseEyes:
                if (curvesData != null)
                {
                    SetExpressionIndex(1);
                }
                break;

            case CharacterFaceState.Normal:
                if (curvesData != null)
                {
                    float expressionFrame = curvesData.Envaulate_Blink(time);
                    SetExpressionIndex(Mathf.FloorToInt(expressionFrame));
                }
                break;
        }
    }

    public void SetExpressionIndex(int expression)
    {
        int tileId = expression * (faceIndex + 1);
        if (previousTileID == tileId)
        {
            return;
        }

        previousTileID = tileId;

        MaterialPropertyBlock materialPropertyBlock = characterCustomize.GetMaterialPropertyBlock();
        if (materialPropertyBlock != null)
        {
            materialPropertyBlock.SetInt(Shader_PropertyID_TileID, tileId);
        }

        characterCustomize.ApplyPropertyBlock();
    }

    public void SetFaceExpression(CharacterFaceState expression)
    {
        currentFaceState = expression;
    }

    public CharacterFaceState GetFaceExpression()
    {
        return currentFaceState;
    }
}
