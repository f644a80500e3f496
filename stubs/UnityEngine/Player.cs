// Stand-in for Unity's player loop: the frame loop that the host runs, calling the behaviours'
// Start, Update and OnGUI (found by name, private ones too) and going on with the coroutines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        internal static bool _quit = false;

        internal static double Time
        {
            get { return _clock.Elapsed.TotalSeconds; }
        }

        internal static void AddBehaviour(MonoBehaviour behaviour)
        {
            _behaviours.Add(behaviour);
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            _coroutines.Add(coroutine);
        }

        internal static void Invoke(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (null != info)
                info.Invoke(behaviour, null);
        }

        // Runs frames about every 10 ms until Application.Quit(), or until no coroutine is left and
        // either no button was drawn or standard input has ended.
        public static void Run()
        {
            GUI.ReadPresses();
            while (!_quit)
            {
                Thread.Sleep(10);
                _behaviours.RemoveAll(b => b._destroyed);
                foreach (MonoBehaviour behaviour in _behaviours.ToArray())
                {
                    if (!behaviour._started)
                    {
                        behaviour._started = true;
                        Invoke(behaviour, "Start");
                    }
                }
                foreach (Coroutine coroutine in _coroutines.ToArray())
                {
                    if (coroutine._owner._destroyed || (coroutine.IsReady() && !coroutine.Step()))
                        _coroutines.Remove(coroutine);
                }
                foreach (MonoBehaviour behaviour in _behaviours.ToArray())
                {
                    if (!behaviour._destroyed)
                        Invoke(behaviour, "Update");
                }
                GUI.BeginFrame();
                foreach (MonoBehaviour behaviour in _behaviours.ToArray())
                {
                    if (!behaviour._destroyed)
                        Invoke(behaviour, "OnGUI");
                }
                bool buttonDrawn = GUI.EndFrame();
                if (0 == _coroutines.Count && (!buttonDrawn || GUI._inputEnded))
                    break;
            }
        }
    }
}
