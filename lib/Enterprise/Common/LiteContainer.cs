/*
 * A tiny container whose only job is lazy singletons, plus a list of start-up actions run on
 * request. A registered factory runs on the first call of the returned function, and every later
 * call gives back that same instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Enterprise.Common.LiteContainer
{
    public interface ILiteContainer
    {
        Func<T> RegisterSingleton<T>(Func<T> create);
    }

    public sealed class LiteContainer : ILiteContainer
    {
        public Func<T> RegisterSingleton<T>(Func<T> create)
        {
            // ExecutionAndPublication runs the factory at most once even under concurrent first
            // calls; each RegisterSingleton call makes its own Lazy, so registering twice yields
            // two separate instances.
            Lazy<T> instance = new Lazy<T>(create, LazyThreadSafetyMode.ExecutionAndPublication);
            return () => instance.Value;
        }
    }
}

namespace Enterprise.Common.LiteContainer.EagerInitialization
{
    public interface IEagerObjectsInitializer
    {
        void Register(Action initialize);

        void Initialize();
    }

    public sealed class EagerObjectsInitializer : IEagerObjectsInitializer
    {
        private readonly List<Action> _actions = new List<Action>();

        public void Register(Action initialize)
        {
            lock (_actions)
            {
                _actions.Add(initialize);
            }
        }

        public void Initialize()
        {
            Action[] actions;
            // The list is copied and emptied under the lock, but the actions run outside it, so an
            // action may register more work, which waits for the next Initialize; if an action
            // throws, the rest of the copy does not run and is not kept.
            lock (_actions)
            {
                actions = _actions.ToArray();
                _actions.Clear();
            }
            foreach (Action action in actions)
            {
                action();
            }
        }
    }
}
