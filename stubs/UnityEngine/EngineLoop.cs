// Stand-in for the engine's player loop and clock: frames run only when the host calls EngineLoop.Step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<AsyncOperation, Action>> Pending = new List<KeyValuePair<AsyncOperation, Action>>();

        /// <summary>Completes the operation at the start of the next frame, running finish first.</summary>
        internal static void CompleteNextFrame(AsyncOperation operation, Action finish)
        {
            Pending.Add(new KeyValuePair<AsyncOperation, Action>(operation, finish));
        }

        /// <summary>
        /// One frame: advances the clock by deltaTime, completes operations started before it, calls
        /// Update on live MonoBehaviours, then resumes coroutines whose yielded operation is done.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            KeyValuePair<AsyncOperation, Action>[] done = Pending.ToArray();
            Pending.Clear();
            foreach (KeyValuePair<AsyncOperation, Action> item in done)
            {
                item.Value();
                item.Key.isDone = true;
            }
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null) behaviour.Call("Update");
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                AsyncOperation waiting = coroutine.Routine.Current as AsyncOperation;
                if (coroutine.Owner == null) Coroutines.Remove(coroutine);
                else if (waiting != null && !waiting.isDone) continue;
                else if (!coroutine.Routine.MoveNext()) Coroutines.Remove(coroutine);
            }
        }
    }
}
