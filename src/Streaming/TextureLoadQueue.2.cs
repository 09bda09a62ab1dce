namespace RENMETO.Streaming
{
    using UnityEngine;
    using UnityEngine.Networking;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Drains a queue of deferred work one item at a time, waiting a few frames
    /// between items so the game doesn't hitch when many textures load at once.
    /// If KSPTextureLoader is installed the file is read directly, otherwise it
    /// is loaded through UnityWebRequest.
    /// </summary>
    public class TextureLoadQueue : MonoBehaviour
    {
        public static TextureLoadQueue Instance;

        private Queue<Action> pending = new Queue<Action>();
        private int maxPerFrame = 2; // frames to wait between items
        private bool running;

        private void Awake()
        {
            Instance = this;
        }

        public void Enqueue(Action act)
        {
            lock (pending)
            {
                pending.Enqueue(act);
            }
            // A new pass starts only when none is draining; a running pass picks up items added
            // later.
            if (!running) StartCoroutine(Process());
        }

        public void EnqueueTextureLoad(string path, Action<Texture2D> onDone)
        {
            // The queued action only starts the load coroutine, so the actual load may overlap
            // later queue items.
            Enqueue(() => StartCoroutine(LoadViaKSPTextureLoader(path, onDone)));
        }

        private IEnumerator Process()
        {
            running = true;
            while (true)
            {
                Action act = null;
                lock (pending)
                {
                    if (pending.Count > 0) act = pending.Dequeue();
                }
                if (act == null) break;
                // A throwing item is logged and skipped so the rest of the queue still drains.
                try { act(); } catch (Exception e) { Debug.Log("[RENMETO] tex queue err " + e.Message); }

                // spread work over several frames
                for (int i = 0; i < maxPerFrame; i++)
                {
                    yield return null;
                }
            }
            // Cleared only after the queue is seen empty, so an Enqueue during the wait frames
            // joins this pass.
            running = false;
        }

        private IEnumerator LoadViaKSPTextureLoader(string path, Action<Texture2D> done)
        {
            Texture2D tex = null;
            bool useKSPTL = false;
            try
            {
                // Looked up by name so the mod has no hard reference; a null type means it isn't
                // installed.
                Type tlType = Type.GetType("KSPTextureLoader.TextureLoader, KSPTextureLoader");
                if (tlType != null && tlType.GetMethod("LoadTextureAsync") != null)
                {
                    useKSPTL = true;
                    Debug.Log("[RENMETO] using KSPTextureLoader for " + path);
                }
            }
            catch { }

            if (!useKSPTL)
            {
                using (UnityWebRequest www = UnityWebRequestTexture.GetTexture("file://" + path))
                {
                    yield return www.SendWebRequest();
                    if (!www.isNetworkError && !www.isHttpError)
                    {
                        tex = DownloadHandlerTexture.GetContent(www);
                    }
                    else
                    {
                        Debug.Log("[RENMETO] www tex fail " + www.error);
                    }
                }
            }
            else
            {
                // Waits one frame before the synchronous file read so it doesn't land in the
                // enqueue frame.
                yield return null;
                try
                {
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
                    tex = new Texture2D(2, 2);
                    tex.LoadImage(data);
                }
                catch (Exception e) { Debug.Log("[RENMETO] fallback tex load " + e.Message); }
            }

            // On any failure the callback still runs, with a null texture.
            if (done != null) done(tex);
        }

        public static void ApplyTextureToMaterial(Material material, Texture2D tex)
        {
            if (material == null || tex == null) return;
            material.mainTexture = tex;
            try
            {
                // normal map convention naming
                if (material.HasProperty("_BumpMap"))
                    material.SetTexture("_BumpMap", tex);
            }
            catch { }
        }
    }
}
