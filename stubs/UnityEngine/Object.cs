// Stand-in for Unity's object model: Object, Component, MonoBehaviour, GameObject and coroutines.
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Object flags, behaviour registration with Player and coroutine stepping for the frame loop.
    /// </summary>
    public class Object
    {
        internal bool _destroyed = false;

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool _started = false;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
                Player.AddCoroutine(coroutine);
            return coroutine;
        }
    }

    public class GameObject : Object
    {
        /// <summary>
        /// The name is dropped; Unity makes it the object's name.
        /// </summary>
        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (null != behaviour)
            {
                Player.AddBehaviour(behaviour);
                Player.Invoke(behaviour, "Awake");
            }
            return component;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    // A running coroutine: it goes on when what it yielded is done, anything else by the next frame.
    public class Coroutine
    {
        internal readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private double _resumeAt = 0;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool IsReady()
        {
            WWW www = _routine.Current as WWW;
            if (null != www)
                return www.isDone;
            return Player.Time >= _resumeAt;
        }

        // Runs up to the next yield; false once the routine is over.
        internal bool Step()
        {
            if (!_routine.MoveNext())
                return false;
            WaitForSeconds wait = _routine.Current as WaitForSeconds;
            // Waits by Player's real clock; Unity's WaitForSeconds uses scaled game time.
            _resumeAt = null == wait ? 0 : Player.Time + wait._seconds;
            return true;
        }
    }
}
