// Stand-in for Unity's player loop: the host program drives frames and scene unloads through this class.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Host
    {
        // One frame: time, Start, Update, coroutines, LateUpdate, end-of-frame destroys, input latch.
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            MonoBehaviour[] all = MonoBehaviour.s_All.ToArray();
            foreach (MonoBehaviour mb in all)
            {
                if (!mb.m_Started && Runs(mb))
                {
                    mb.m_Started = true;
                    if (Messages.Call(mb, "Start") is System.Collections.IEnumerator routine && Runs(mb))
                        mb.StartCoroutine(routine);
                }
            }
            foreach (MonoBehaviour mb in all)
                if (mb.m_Started && Runs(mb)) Messages.Call(mb, "Update");

            RunCoroutines();

            foreach (MonoBehaviour mb in all)
                if (mb.m_Started && Runs(mb)) Messages.Call(mb, "LateUpdate");

            Object.FlushDestroyed();
            InputSystem.InputState.Latch();
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb.m_Destroyed && mb.enabled && mb.m_Awoken && mb.m_GameObject.activeInHierarchy;
        }

        // Resumes every coroutine whose wait is over (not ones already stepped this frame).
        private static void RunCoroutines()
        {
            var ready = new List<Coroutine>();
            foreach (MonoBehaviour mb in MonoBehaviour.s_All)
            {
                if (mb.m_Coroutines == null || mb.m_Coroutines.Count == 0) continue;
                foreach (Coroutine c in mb.m_Coroutines)
                    if (c.m_LastFrame != Time.frameCount && c.Ready) ready.Add(c);
            }
            foreach (Coroutine c in ready)
            {
                MonoBehaviour owner = c.m_Owner;
                if (c.m_Done || owner.m_Destroyed || !owner.m_GameObject.activeInHierarchy) continue;
                if (!c.Step()) owner.m_Coroutines?.Remove(c);
            }
            // Drop finished ones (a nested coroutine finishing at start is never stepped here).
            foreach (MonoBehaviour mb in MonoBehaviour.s_All)
                mb.m_Coroutines?.RemoveAll(c => c.m_Done);
        }

        // Like a scene load: destroys every root GameObject not marked DontDestroyOnLoad, now.
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null && !go.m_DontDestroyOnLoad)
                    go.DestroyNow();
        }
    }
}
