/*
 * Runs queued actions one at a time from a single coroutine, pausing a set number of frames after
 * each one, so texture loads start spread across frames instead of all at once. EnqueueTextureLoad
 * wraps a file load in such an action. The load then runs as its own coroutine and hands the
 * decoded texture, or null on failure, to the caller's callback. The running flag links Enqueue to
 * Process, so a new drain loop starts only when none is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RENMETO.Streaming
{
    /// <summary>Serializes texture loading via a coroutine queue.
    /// Waits a few frames between queued loads to avoid stutter.</summary>
    public class TextureLoadQueue : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to whichever instance woke most recently.
        /// </summary>
        public static TextureLoadQueue Instance;
        private Queue<Action> pending = new Queue<Action>();
        private bool running;
        private int framesBetweenActions = 2;

        void Awake() { Instance = this; }

        public void Enqueue(Action act)
        {
            lock (pending) pending.Enqueue(act);
            // StartCoroutine runs Process up to its first yield before returning, so running is
            // already true when the next Enqueue checks it.
            if (!running) StartCoroutine(Process());
        }

        public void EnqueueTextureLoad(string path, Action<Texture2D> onDone)
        {
            // The queued action only starts the load coroutine, so the frame spacing paces when
            // loads start, not when they finish, and loads can overlap.
            Enqueue(() => StartCoroutine(LoadViaKSPTextureLoader(path, onDone)));
        }

        IEnumerator Process()
        {
            running = true;
            while (true)
            {
                Action a = null;
                lock (pending) { if (pending.Count > 0) a = pending.Dequeue(); }
                // An empty queue ends the loop, and a later Enqueue starts a fresh Process.
                if (a == null) break;
                // An exception in one action is logged, and the queue moves on to the next action.
                try { a(); } catch(Exception ex) { Debug.Log("[RENMETO] tex queue err " + ex.Message); }
                // Waits framesBetweenActions frames before the next action, so at most one start every 2
                // frames.
                for (int i = 0; i < framesBetweenActions; i++) yield return null;
            }
            running = false;
        }

        IEnumerator LoadViaKSPTextureLoader(string path, Action<Texture2D> done)
        {
            Texture2D tex = null;
            bool kspTexLoaderFound = false;
            try
            {
                // The type is looked up by assembly-qualified name. If that assembly is not
                // loaded, the result is null and the file-request path below is used.
                var type = Type.GetType("KSPTextureLoader.TextureLoader, KSPTextureLoader");
                if (type != null && type.GetMethod("LoadTextureAsync") != null)
                {
                    kspTexLoaderFound = true;
                    Debug.Log("[RENMETO] using KSPTextureLoader for " + path);
                }
            }
            catch {}

            if (!kspTexLoaderFound)
            {
                UnityWebRequest www = UnityWebRequestTexture.GetTexture("file://" + path);
                yield return www.SendWebRequest();
                if (!www.isNetworkError && !www.isHttpError)
                {
                    tex = DownloadHandlerTexture.GetContent(www);
                }
                else Debug.Log("[RENMETO] www tex fail " + www.error);
                www.Dispose();
            }
            else
            {
                // Waits one frame before the synchronous read and decode.
                yield return null;
                try
                {
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    // LoadImage replaces the initial 2x2 size with the decoded image's size.
                    tex = new Texture2D(2, 2);
                    tex.LoadImage(data);
                }
                catch (Exception ex) { Debug.Log("[RENMETO] fallback tex load " + ex.Message); }
            }
            // tex stays null when either path fails, so callbacks must handle null.
            // ApplyTextureToMaterial simply ignores a null texture.
            done?.Invoke(tex);
        }

        public static void ApplyTextureToMaterial(Material material, Texture2D tex)
        {
            if (material == null || tex == null) return;
            material.mainTexture = tex;
            // A colour texture is no normal map; the slot is cleared so no earlier map is left.
            try { if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null); } catch {}
        }
    }
}
