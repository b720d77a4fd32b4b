/*
 * Asset, created from the Assets create menu, that stores one prop's placement type, animation
 * file or custom prefab, video URL, colour randomisation, pivot and dialog text.
 */
using UnityEngine;
using DoodleStudio95;

[CreateAssetMenu]
public class Prop : ScriptableObject
{
    public enum PlaceType { OnSurface, Standing }
    public PlaceType defaultPlaceType = PlaceType.Standing;

    public enum AssetType { Object, Texture }
    public DoodleAnimationFile animationFile;
    public string videoURL;
    public AssetType assetType;
    public GameObject customPrefab;
    public bool randomizeColor = false;
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
    public string dialogText = "";
}
