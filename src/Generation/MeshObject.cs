using UnityEngine;

namespace RENMETO.Generation
{
    internal static class MeshObject
    {
        /// <summary>
        /// Creates a child GameObject under the parent with the given local position and,
        /// optionally, rotation and scale, and gives it a MeshFilter and MeshRenderer for the
        /// mesh and material. No collider is added.
        /// </summary>
        public static GameObject Add(GameObject parent, string name, Vector3 position, Mesh mesh,
            Material material, bool receiveShadows = true, Quaternion? rotation = null,
            Vector3? scale = null, bool castShadows = true)
        {
            if (parent == null || mesh == null) return null;
            var go = new GameObject(name);
            // Passing false keeps the local values that follow from being offset by the parent's
            // world transform.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            // Rotation and scale stay at the identity unless supplied.
            if (rotation.HasValue) go.transform.localRotation = rotation.Value;
            if (scale.HasValue) go.transform.localScale = scale.Value;
            Apply(go, mesh, material, receiveShadows, castShadows);
            return go;
        }

        /// <summary>
        /// Ensures the object has a MeshFilter and MeshRenderer, assigns the mesh and material,
        /// and sets whether the renderer casts and receives shadows.
        /// </summary>
        public static void Apply(GameObject go, Mesh mesh, Material material,
            bool receiveShadows = true, bool castShadows = true)
        {
            // Null go or mesh does nothing; a null material is still assigned.
            if (go == null || mesh == null) return;
            // Existing components are reused, so calling again on the same object swaps the mesh
            // instead of stacking components.
            var filter = go.GetComponent<MeshFilter>();
            if (filter == null) filter = go.AddComponent<MeshFilter>();
            var rend = go.GetComponent<MeshRenderer>();
            if (rend == null) rend = go.AddComponent<MeshRenderer>();
            // Shared mesh and material are assigned directly, so later edits to them affect every
            // object that uses them.
            filter.sharedMesh = mesh;
            rend.sharedMaterial = material;
            rend.shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = receiveShadows;
        }
    }
}
