/*
 * Sets texture, colour and tiling on this object's renderer through a MaterialPropertyBlock, so
 * the shared material asset is left unchanged. Each frame it writes _Color, the texture when one
 * is assigned, and the property's _ST vector.
 */
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(MeshRenderer))]
[ExecuteInEditMode]
public class PatternTexture : MonoBehaviour
{
    public Texture2D texture;
    public Color color = Color.white;
    public float patternSize = 1f;
    public string property = "_MainTex";
    [FormerlySerializedAs("myValue")]
    public Vector2 animationOffset = new Vector2(0f, 0f);

    MeshRenderer meshRenderer;
    MaterialPropertyBlock mpr;

    private void OnEnable()
    {
        meshRenderer = GetComponent<MeshRenderer>();
        mpr = new MaterialPropertyBlock();
        // If the shared material lacks the named property, the component logs this on enable and
        // disables itself.
        if (!meshRenderer.sharedMaterial.HasProperty(property))
        {
            Debug.Log("Material doesn't contain property " + property, this);
            enabled = false;
        }
    }

    void Update()
    {
        if (!enabled) return;

        meshRenderer.GetPropertyBlock(mpr);
        mpr.SetColor("_Color", color);

        if (texture != null)
        {
            mpr.SetTexture(property, texture);
        }

        // Tiling follows the local scale, so patternSize 1 on a 3 by 2 object repeats the texture
        // 3 by 2 times. The offset grows by animationOffset each second.
        mpr.SetVector(property + "_ST", new Vector4(
            patternSize * transform.localScale.x,
            patternSize * transform.localScale.y,
            Time.time * animationOffset.x,
            Time.time * animationOffset.y)
        );

        meshRenderer.SetPropertyBlock(mpr);
    }
}
