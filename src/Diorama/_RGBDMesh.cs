/*
 * Builds a displaced grid mesh from a color image and a depth map and keeps a renderer's shader
 * inputs in step with it. Each Update compares the tracked inputs with the values seen at the last
 * regeneration, rebuilds the mesh through Generate when any differ, then pushes textures and
 * settings through a MaterialPropertyBlock and may draw a backdrop quad. LoadTexturesFromPaths
 * starts loadTexturesFromDisk, which runs two loadStreamingAssetsTexture coroutines that share
 * pendingColor, pendingDepth and loadingCount. Once both textures arrive they replace rgdbImage
 * and depthImage, and the next Update regenerates the mesh. The setters change the transform's
 * scale and position, or values that Update sends to the shader.
 */
using UnityEngine;

namespace Diorama {
    /// <summary>
    /// Update and OnEnable also run in the editor, so the mesh is rebuilt while editing a scene.
    /// </summary>
    [ExecuteInEditMode]
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class RGBDMesh : MonoBehaviour {
        /// <summary>
        /// Update sends this to the shader as its ordinal, so Normal is 0, LinearToGamma is 1 and
        /// GammaToLinear is 2; reordering the members changes what the shader receives.
        /// </summary>
        public enum DepthSampleMode {
            Normal,
            LinearToGamma,
            GammaToLinear,
        }

        /// <summary>
        /// With Flat_Z_PLane every normal stays (0,0,-1) as Generate writes it;
        /// CalculateFromGeometry replaces them with normals computed from the triangles.
        /// </summary>
        public enum NormalsMode {
            CalculateFromGeometry,
            Flat_Z_PLane,
        }

        /// <summary>
        /// The last* fields hold the values in use at the last regeneration, and Update compares
        /// them with the live values.
        /// </summary>
        NormalsMode lastNormalsMode;
        public NormalsMode normalsMode = NormalsMode.Flat_Z_PLane;
        /// <summary>
        /// Counts quads per axis, not vertices: 100x100 gives 101*101 = 10201 vertices and
        /// 100*100*2 = 20000 triangles.
        /// </summary>
        public Vector2Int meshDim = new Vector2Int(100, 100);
        public Texture2D rgdbImage = null;
        public string rgdbImagePath;
        Texture2D lastRgdbImage;
        public Texture2D depthImage;
        public string depthImagePath;
        Texture2D lastDepthImage;
        public bool update = true;
        public float DepthFactor = 1.0f;

        Renderer _renderer;
        MaterialPropertyBlock mpr;
        Vector2Int lastMeshDim;

        [System.NonSerialized]
        Mesh mesh;
        Vector3[] vertices;
        float lastDepthFactor = 0.0f;
        float bgCutoff = 0.0f;
        float emissiveness;

        public static RGBDMesh current = null;
        /// <summary>
        /// When true, Generate leaves every vertex at z = 0, and Update instead sends DepthFactor
        /// to the shader and turns on VERT_DISPLACEMENT.
        /// </summary>
        bool DoDisplacementInShader;
        bool lastDoDisplacementInShader;
        bool lastDepthDifferenceCutoffEnabled;
        public DepthSampleMode depthSampleMode = DepthSampleMode.Normal;
        DepthSampleMode lastDepthSampleMode;

        private void OnEnable() {
            RGBDImages.Instance._theOneMesh = this;

            var meshFilter = GetComponent<MeshFilter>();
            if(!meshFilter) {
                meshFilter = gameObject.AddComponent<MeshFilter>();
            }
            // HideAndDontSave hides the filter in the inspector and keeps it out of the saved
            // scene.
            meshFilter.hideFlags = HideFlags.HideAndDontSave;
            meshFilter.mesh = null;
            meshFilter.sharedMesh = null;

            current = this;
            _renderer = GetComponent<Renderer>();
            mpr = new MaterialPropertyBlock();
            // Clearing this makes Update regenerate on its next run whenever a color image is
            // assigned.
            lastRgdbImage = null;
            // With the default ranges and linear curves, SetDepth(1) gives a z scale of 5 and
            // local z of 1, and SetScale(0) gives x and y scales of 1. SetDepth does not move the
            // prop here, because _extrusionDepth already starts at 1.
            SetDepth(1f);
            SetBGCutoff(0.05f);
            SetScale(0f);
            SetEmissiveness(1f);
        }


        /// <summary>
        /// Because Update compares normalsMode with lastNormalsMode, a toggle rebuilds the mesh on
        /// the next frame.
        /// </summary>
        void ToggleNormalsMode() {

            if(normalsMode == NormalsMode.CalculateFromGeometry)
                normalsMode = NormalsMode.Flat_Z_PLane;
            else
                normalsMode = NormalsMode.CalculateFromGeometry;
        }

        /// <summary>
        /// Generate resets these to 1 and 0 and only widens them, so their difference is at least
        /// 1.
        /// </summary>
        float maxDepth, minDepth;
        internal bool HasVisualHover;

        /// <summary>
        /// Any tracked input that differs from its last-seen value regenerates the mesh. The
        /// last-seen values are recorded even when Generate returns early for a missing color
        /// image or depth map, so no retry happens until another input changes.
        /// </summary>
        void Update() {
            bool geometryChanged = false;
            // Read from the preferences each frame; it is a tracked input like the others, so a
            // change rebuilds the mesh.
            bool removeMeshEdges = Prefs.Instance.remove_mesh_edges != 0;

            if(update) {
				if(meshDim != lastMeshDim
				 || rgdbImage != lastRgdbImage
				 || lastDepthFactor != DepthFactor
				 || lastDepthImage != depthImage
				 || lastDoDisplacementInShader != DoDisplacementInShader
				 || lastDepthSampleMode != depthSampleMode
				 || lastNormalsMode != normalsMode
                 || lastDepthDifferenceCutoffEnabled != removeMeshEdges
				){

                    Generate();
                    lastMeshDim = meshDim;
                    lastRgdbImage = rgdbImage;
                    lastDepthFactor = DepthFactor;
                    lastDepthImage = depthImage;
                    lastDoDisplacementInShader = DoDisplacementInShader;
                    lastDepthSampleMode = depthSampleMode;
                    lastNormalsMode = normalsMode;
                    lastDepthDifferenceCutoffEnabled = removeMeshEdges;

                    geometryChanged = true;
                }
            }

            // Without a color image these values are not rewritten, and mpr keeps whatever it held
            // before.
            if(rgdbImage) {
                mpr.SetTexture("_MainTex", rgdbImage);
                mpr.SetTexture("_EmissionMap", rgdbImage);
                mpr.SetFloat("_Emissive", emissiveness);
                mpr.SetFloat("_CutoffDepth", bgCutoff);
                mpr.SetFloat("_Hovering", HasVisualHover? 1: 0);
            }

            if(depthImage) {
                mpr.SetTexture("_DepthTex", depthImage);
            }

            if(DoDisplacementInShader) {
                mpr.SetFloat("DepthFactor", DepthFactor);
            }
            mpr.SetInt("DepthSampleMode", (int)depthSampleMode);

            // The keyword is set on the shared material, so it applies to every renderer using
            // that material.
            if(removeMeshEdges){
                _renderer.sharedMaterial.EnableKeyword("DEPTH_DIFFERENCE_CUTOFF");
			} else {
                _renderer.sharedMaterial.DisableKeyword("DEPTH_DIFFERENCE_CUTOFF");
            }
			// VERT_DISPLACEMENT changes only on frames where the mesh was regenerated.
			if(geometryChanged) {
                if(DoDisplacementInShader) {
                    _renderer.sharedMaterial.EnableKeyword("VERT_DISPLACEMENT");
                } else {
                    _renderer.sharedMaterial.DisableKeyword("VERT_DISPLACEMENT");
                }
            }


            _renderer.SetPropertyBlock(mpr);

            // Graphics.DrawMesh draws for one frame only, so the quad is queued again on every
            // Update. It uses this object's transform, draws for all cameras, casts no shadows and
            // receives them.
            if(backdropMaterial) {
                if(!quadMesh) {
                    quadMesh = UnityEngine.Rendering.PostProcessing.MeshUtilities.GetPrimitive(PrimitiveType.Quad);
                }
                if(backdropMaterialProps == null) {
                    backdropMaterialProps = new MaterialPropertyBlock();
                }
                backdropMaterialProps.SetTexture("_MainTex", rgdbImage);
                Graphics.DrawMesh(quadMesh, transform.localToWorldMatrix, backdropMaterial, 0, null, 0, backdropMaterialProps, false, true);
            }

        }

        private void OnDrawGizmos() {
            OnDrawGizmosSelected();
        }

        void GetBoundsInfo(out Vector3 center, out Vector3 size) {
            // ez is 18% of the depth range. With the minimum range of 1, ez = 0.18 and the box
            // spans local z from -0.5 to -0.32, centered at -0.41, with x and y one local unit
            // wide.
            float ez = (maxDepth - minDepth) * 0.18f; // 18% activation treshold
            Vector3 fromCenter = new Vector3(0, 0, .5f - ez * 0.5f);
            center = transform.TransformPoint(-fromCenter);
            size = transform.TransformVector(new Vector3(1, 1, ez));
        }

        /// <summary>
        /// World-space Bounds built from the same center and size as the gizmo box.
        /// </summary>
        internal Bounds GetPropBounds() {
            Vector3 center, size;
            GetBoundsInfo(out center, out size);
            return new Bounds(center, size);
        }

        void OnDrawGizmosSelected() {
            Gizmos.color = Color.red;
            Vector3 center, size;
            GetBoundsInfo(out center, out size);
            Gizmos.DrawWireCube(center, size);
        }

        void Generate() {
            if(!rgdbImage || !depthImage) {
                return;
            }
            // The mesh made by the last Generate is released as it is replaced.
            if(mesh) {
                Destroy(mesh);
            }
            GetComponent<MeshFilter>().mesh = mesh = new Mesh();
            mesh.name = "Generated Mesh for RGBD";

            // The grid has (meshDim.x + 1) * (meshDim.y + 1) vertices, one more than the quad
            // count on each axis.
            vertices = new Vector3[(meshDim.x + 1) * (meshDim.y + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            Vector3[] normals = new Vector3[vertices.Length];

            // The mesh is aspect units wide and 1 unit tall, centered on the origin by offset; a
            // 1920x1080 image gives x from about -0.889 to 0.889.
            float aspect = (float)rgdbImage.width / (float)rgdbImage.height;

            Color[] depthPix = depthImage.GetPixels();
            Vector3 offset = -new Vector3(0.5f * aspect, 0.5f, 0);

            maxDepth = 1;
            minDepth = 0;
            for(int y = 0, i = 0; y <= meshDim.y; y++) {
                for(int x = 0; x <= meshDim.x; x++, i++) {
                    var uv = new Vector2((float)x / (float)(meshDim.x), (float)y / (float)(meshDim.y));

                    // Nearest-pixel sampling: uv 1 maps to width and is clamped to width - 1. With
                    // width 640, uv.x 0.5 reads column 320.
                    int ix = Mathf.Clamp(Mathf.FloorToInt(uv.x * depthImage.width), 0, depthImage.width - 1);
                    int iy = Mathf.Clamp(Mathf.FloorToInt(uv.y * depthImage.height), 0, depthImage.height - 1);

                    float depth = 0;
                    if(!DoDisplacementInShader) {
                        // Only the red channel is read, from rows stored bottom-up, indexed iy *
                        // width + ix.
                        depth = depthPix[iy * depthImage.width + ix].r;
                        maxDepth = Mathf.Max(depth, maxDepth);
                        minDepth = Mathf.Min(depth, minDepth);
                    }

                    // Depth pushes vertices along +z, away from the -z direction the normals face.
                    vertices[i] = offset + new Vector3(uv.x * aspect, uv.y, depth * DepthFactor);
                    normals[i] = new Vector3(0, 0, -1);
                    uvs[i] = new Vector2(uv.x, uv.y);
                }
            }
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.normals = normals;

            int[] triangles = new int[meshDim.x * meshDim.y * 3 * 2];
            // i is the lower-left vertex of the current quad. The extra i++ after each row skips
            // the row's last vertex. With meshDim.x = 2, row 0 quads start at 0 and 1, and row 1
            // starts at 3.
            for(int z = 0, t = 0, i = 0; z < meshDim.y; z++, i++) {
                for(int x = 0; x < meshDim.x; x++, t += 6, i++) {
                    // Cells alternate like a checkerboard. Even cells split along the diagonal
                    // from i+1 to i+meshDim.x+1, and odd cells along the diagonal from i to
                    // i+meshDim.x+2.
                    if((x + z) % 2 == 0) {
                        triangles[t] = i;
                        triangles[t + 1] = i + meshDim.x + 1;
                        triangles[t + 2] = i + 1;
                        triangles[t + 3] = i + 1;
                        triangles[t + 4] = i + meshDim.x + 1;
                        triangles[t + 5] = i + meshDim.x + 2;
                    } else {
                        triangles[t] = i;
                        triangles[t + 1] = i + meshDim.x + 1;
                        triangles[t + 2] = i + meshDim.x + 2;
                        triangles[t + 3] = i;
                        triangles[t + 4] = i + meshDim.x + 2;
                        triangles[t + 5] = i + 1;
                    }
                }
            }
            // Triangles are assigned after the vertices, because Unity rejects indices beyond the
            // current vertex count.
            mesh.triangles = triangles;


            mesh.RecalculateBounds();
            // Tangents come from the normals and UVs, so they are recalculated after any normal
            // recalculation.
            if(normalsMode == NormalsMode.CalculateFromGeometry) {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateTangents();
        }

        public float GetExtrusionDepth() {
            return _extrusionDepth;
        }

		public bool SetExtrusionDepth(float ratio) {
            return SetDepth(ratio);
        }

        /// <summary>
        /// depthRange gives the smallest and largest z scale, and depthRangeCurve maps the ratio
        /// onto it before interpolation.
        /// </summary>
        public Vector2 depthRange = new Vector2(1f, 5f);
        public AnimationCurve depthRangeCurve = AnimationCurve.Linear(0, 0, 1, 1);
        float _extrusionDepth = 1f;
        /// <summary>
        /// Returns whether the ratio differs by more than float tolerance, but stores it either
        /// way. With defaults, ratio 0.5 gives scale.z = 3 and local z = 0.5. Only an increase asks
        /// PropPlacer to keep the parent PlaceableProp in bounds.
        /// </summary>
        public bool SetDepth(float ratio) {
            bool changed = !Mathf.Approximately(_extrusionDepth, ratio);
            bool increased = ratio > _extrusionDepth;
            _extrusionDepth = ratio;
            var scale = transform.localScale;
            scale.z = Mathf.Lerp(depthRange.x, depthRange.y, depthRangeCurve.Evaluate(ratio));
            transform.localScale = scale;
            var lp = transform.localPosition;
            lp.z = ratio;
            transform.localPosition = lp;
            if(increased) {
                PropPlacer.Instance.EnsurePropInBounds(GetComponentInParent<PlaceableProp>());
            }
            return changed;
        }

        /// <summary>
        /// Snapshot of the current depth, focus and cutoff values for a UI operation.
        /// </summary>
        internal UIState.Ops.ChangeRGBDImageParams GetImageParams() {
            return new UIState.Ops.ChangeRGBDImageParams {
                depthiness = _extrusionDepth,
                focus = RGBDImages.Instance.GetFocus(),
                cutoffPoint = bgCutoff,
            };
        }

        public Vector2 scaleRange = new Vector2(1f, 5f);
        public AnimationCurve scaleRangeCurve = AnimationCurve.Linear(0, 0, 1, 1);
        /// <summary>
        /// x and y are scaled by the same factor, which keeps the image's aspect ratio; with
        /// defaults, ratio 0 gives 1 and ratio 1 gives 5.
        /// </summary>
        public void SetScale(float ratio) {
            var scale = transform.localScale;
            scale.x = scale.y = Mathf.Lerp(scaleRange.x, scaleRange.y, scaleRangeCurve.Evaluate(ratio));
            transform.localScale = scale;
        }

        public float GetBGCutoff() {
            return bgCutoff;
        }

        /// <summary>
        /// The value reaches the shader as _CutoffDepth on the next Update, and only while a color
        /// image is set.
        /// </summary>
        public bool SetBGCutoff(float ratio) {
            bool changed = !Mathf.Approximately(bgCutoff, ratio);

            bgCutoff = ratio;
            return changed;
        }

        /// <summary>
        /// Reaches the shader as _Emissive on the next Update.
        /// </summary>
        public void SetEmissiveness(float emissiveness)
        {
            this.emissiveness = emissiveness;
        }

        internal void LoadTexturesFromPaths(string colorImagePath, string depthImagePath) {

            if(string.IsNullOrEmpty(colorImagePath)) {
                Debug.LogError("null color image path");
                return;
            }
            if(string.IsNullOrEmpty(depthImagePath)) {
                Debug.LogError("null depth image path");
                return;
            }

            // The paths are recorded when the load starts, so repeating a request for the same
            // pair while it loads, or after it has loaded, does nothing. A failed load puts the
            // earlier paths back.
            if(this.rgdbImagePath != colorImagePath || this.depthImagePath != depthImagePath) {
                // If either file is missing, only warnings are logged and the paths stay
                // unchanged, so a later call with the same pair tries again.
                bool colorExists = System.IO.File.Exists(colorImagePath);
                bool depthExists = System.IO.File.Exists(depthImagePath);

                if(!colorExists) {
                    Debug.LogWarning("error: missing color texture file: " + colorImagePath);
                }
                if(!depthExists) {
                    Debug.LogWarning("error: missing depth texture file: " + depthImagePath);
                }

                if(colorExists && depthExists) {
                    // The coroutine runs on UIState's instance rather than on this component.
                    UIState.Instance.StartCoroutine(loadTexturesFromDisk(colorImagePath, depthImagePath));
                }
            }
        }

        System.Collections.IEnumerator loadTexturesFromDisk(string colorPath, string depthPath) {
            var shownColorPath = this.rgdbImagePath;
            var shownDepthPath = this.depthImagePath;
            this.rgdbImagePath = colorPath;
            this.depthImagePath = depthPath;
            // Textures left from an earlier load are not paired with this one's.
            pendingColor = pendingDepth = null;

            // StartCoroutine runs each loader up to its first yield, which increments
            // loadingCount, so the wait loop below sees both loads. Because the counter is shared,
            // overlapping loads also wait for each other.
            UIState.Instance.StartCoroutine(loadStreamingAssetsTexture(colorPath, false));
            UIState.Instance.StartCoroutine(loadStreamingAssetsTexture(depthPath, true));
            while(loadingCount > 0) {
                yield return null;
            }
            // The pair is swapped in only when both textures loaded.
            if(pendingColor && pendingDepth) {
                // The textures of the earlier load are released as they are replaced.
                if(rgdbImage && rgdbImage != pendingColor) {
                    Destroy(rgdbImage);
                }
                if(depthImage && depthImage != pendingDepth) {
                    Destroy(depthImage);
                }
                rgdbImage = pendingColor;
                depthImage = pendingDepth;
            } else {
                // A failed load puts back the paths of the images still shown, so the same pair
                // can be requested again.
                this.rgdbImagePath = shownColorPath;
                this.depthImagePath = shownDepthPath;
            }
        }


        /// <summary>
        /// Increments loadingCount at start, and the finally block decrements it on every exit,
        /// including the early yield break.
        /// </summary>
        System.Collections.IEnumerator loadStreamingAssetsTexture(string localImageFilename, bool isDepth) {
            loadingCount++;
            try {
                Texture2D tex = null;
                Debug.Log("GET " + localImageFilename);
                using(var uwr = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(localImageFilename)) {

                    yield return uwr.SendWebRequest();

                    // On a network or HTTP error the message is logged and tex stays null.
                    if(uwr.isNetworkError || uwr.isHttpError) {
                        Debug.Log(uwr.error);
                    } else {
                        tex = UnityEngine.Networking.DownloadHandlerTexture.GetContent(uwr);
                    }
                }
                if(!tex) {
                    yield break;
                }

                // The depth texture is kept as loaded. The color image is copied into a new
                // texture with trilinear filtering, Apply uploads the copy, and the downloaded
                // texture is destroyed.
                if(isDepth) {
                    pendingDepth = tex;
                } else {
                    pendingColor = new Texture2D(tex.width, tex.height);
                    pendingColor.filterMode = FilterMode.Trilinear; //HACK

                    pendingColor.SetPixels32(tex.GetPixels32());
                    pendingColor.Apply();
                    Destroy(tex);
                }
            } finally {
                loadingCount--;
            }
        }

        /// <summary>
        /// Written by the two loaders and read by loadTexturesFromDisk once loadingCount falls to
        /// zero.
        /// </summary>
        Texture2D pendingColor;
        Texture2D pendingDepth;
        int loadingCount = 0;

        /// <summary>
        /// When set, Update draws a quad with this material, textured with the color image.
        /// </summary>
        public Material backdropMaterial;
        private MaterialPropertyBlock backdropMaterialProps;
        private Mesh quadMesh;
    }

    /// <summary>
    /// Has no members; it adds only a component type that can be attached.
    /// </summary>
    public class RepublishAll: MonoBehaviour {
    }
}
