// Stand-in for the host program (the Unity player): the frame loop that calls Start on each component of an
// active GameObject and advances the coroutines every frame. Typed input stands in for the mouse and the screen:
// "click NAME", "select NAME N" and "show"; the end of input closes the window.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static int frame;
        internal static bool quit;

        internal static float Now => (float)clock.Elapsed.TotalSeconds;

        // Unloads what a scene held before another is built.
        public static void Clear()
        {
            GameObject.all.Clear();
            coroutines.ForEach(Finish);
            coroutines.Clear();
            quit = false;
            clock.Restart();
        }

        // Runs frames until Application.Quit or the end of the typed input.
        public static void Run(TextReader input)
        {
            var lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                    lines.Enqueue(line);
                lines.Enqueue(null);
            }) { IsBackground = true }.Start();
            RunUntil(() =>
            {
                while (lines.TryDequeue(out var line))
                {
                    if (line == null)
                        return true;
                    Command(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                }
                return false;
            }, float.PositiveInfinity);
        }

        // Runs frames until the condition holds or Application.Quit is called; false when the time ran out first.
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            float end = Now + timeoutSeconds;
            while (!quit && !condition())
            {
                if (Now > end)
                    return false;
                Frame();
                Thread.Sleep(10);
            }
            return true;
        }

        static void Frame()
        {
            // Only Start is called here, once per component on an active object. Unlike Unity, the
            // loop never calls Awake, OnEnable or Update.
            foreach (var component in GameObject.all.Where(o => o.activeSelf).SelectMany(o => o.components).Where(c => !c.started).ToList())
            {
                component.started = true;
                try
                {
                    component.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
            }
            foreach (var routine in coroutines.ToList())
                if (!routine.done && routine.resumeFrame <= frame && (routine.waitUntil == null || routine.waitUntil()))
                    Step(routine);
            coroutines.RemoveAll(routine => routine.done);
            frame++;
        }

        internal static Coroutine StartCoroutine(IEnumerator enumerator)
        {
            var routine = new Coroutine();
            routine.stack.Push(enumerator);
            coroutines.Add(routine);
            Step(routine);
            return routine;
        }

        internal static void StopCoroutine(Coroutine routine) => Finish(routine);

        // Runs the coroutine to its next yield; a yielded IEnumerator runs nested in the same coroutine.
        static void Step(Coroutine routine)
        {
            routine.waitUntil = null;
            routine.resumeFrame = frame + 1;
            try
            {
                while (routine.stack.Count > 0)
                {
                    var top = routine.stack.Peek();
                    if (!top.MoveNext())
                    {
                        routine.stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case IEnumerator nested:
                            routine.stack.Push(nested);
                            continue;
                        case WaitForSeconds wait:
                            // WaitForSeconds counts real seconds here. Unity counts it in scaled
                            // game time, so a changed Time.timeScale would stretch or shrink the
                            // wait there.
                            float until = Now + wait.seconds;
                            routine.waitUntil = () => Now >= until;
                            return;
                        case Coroutine other:
                            routine.waitUntil = () => other.done;
                            return;
                        case UnityWebRequestAsyncOperation operation:
                            routine.waitUntil = () => operation.isDone;
                            return;
                    }
                    // Any other yielded value, such as null, WaitForEndOfFrame or
                    // WaitForFixedUpdate, resumes on the next frame. Unity times those last two to
                    // the end of the frame and to the physics step.
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            Finish(routine);
        }

        // Ends the coroutine with what it has nested, running their finally blocks.
        static void Finish(Coroutine routine)
        {
            routine.done = true;
            while (routine.stack.Count > 0)
                (routine.stack.Pop() as IDisposable)?.Dispose();
        }

        static void Command(string[] words)
        {
            var target = words.Length > 1 ? GameObject.all.FirstOrDefault(o => o.name == words[1]) : null;
            var components = target?.components ?? new List<Component>();
            switch (words.FirstOrDefault())
            {
                case "click":
                    foreach (var button in components.OfType<Button>().Where(b => b.interactable && target.activeSelf))
                        button.onClick.Invoke();
                    break;
                case "select" when words.Length > 2:
                    foreach (var dropdown in components.OfType<TMP_Dropdown>())
                        dropdown.value = int.Parse(words[2]);
                    break;
                case "show":
                    foreach (var gameObject in GameObject.all)
                    {
                        Console.WriteLine($"{gameObject.name} ({(gameObject.activeSelf ? "active" : "inactive")})");
                        foreach (var text in gameObject.components.OfType<TMP_Text>())
                            Console.WriteLine("    " + text.text?.Replace("\n", "\n    "));
                    }
                    break;
            }
        }
    }
}
