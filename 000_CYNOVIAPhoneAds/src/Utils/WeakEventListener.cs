using System;

namespace CYNOVIA.Phone.Ads.Utils
{
    /// <summary>
    /// Passes an event source's callbacks on to an instance that it holds weakly, so the source
    /// does not keep the instance alive. Once the instance is gone, or Detach is called, the
    /// listener runs OnDetachAction once and reaches nobody after that.
    /// </summary>
    public class WeakEventListener<TInstance, TSource> where TInstance : class
    {
        private readonly WeakReference<TInstance> instance;
        private bool detached;

        public WeakEventListener(TInstance instance)
        {
            this.instance = new WeakReference<TInstance>(instance);
        }

        public Action<TInstance, TSource> OnEventAction { get; set; }

        public Action<WeakEventListener<TInstance, TSource>> OnDetachAction { get; set; }

        public void OnEvent(TSource source)
        {
            TInstance target;
            if (detached)
                return;
            if (instance.TryGetTarget(out target))
            {
                if (OnEventAction != null)
                    OnEventAction(target, source);
            }
            else
                Detach();
        }

        public void Detach()
        {
            if (detached)
                return;
            detached = true;
            if (OnDetachAction != null)
                OnDetachAction(this);
            OnDetachAction = null;
            OnEventAction = null;
        }
    }

    /// <summary>
    /// The same for events that carry arguments.
    /// </summary>
    public class WeakEventListener<TInstance, TSource, TEventArgs> where TInstance : class
    {
        private readonly WeakReference<TInstance> instance;
        private bool detached;

        public WeakEventListener(TInstance instance)
        {
            this.instance = new WeakReference<TInstance>(instance);
        }

        public Action<TInstance, TSource, TEventArgs> OnEventAction { get; set; }

        public Action<WeakEventListener<TInstance, TSource, TEventArgs>> OnDetachAction { get; set; }

        public void OnEvent(TSource source, TEventArgs eventArgs)
        {
            TInstance target;
            if (detached)
                return;
            if (instance.TryGetTarget(out target))
            {
                if (OnEventAction != null)
                    OnEventAction(target, source, eventArgs);
            }
            else
                Detach();
        }

        public void Detach()
        {
            if (detached)
                return;
            detached = true;
            if (OnDetachAction != null)
                OnDetachAction(this);
            OnDetachAction = null;
            OnEventAction = null;
        }
    }

    public static class WeakEventListenerExtensions
    {
        /// <summary>
        /// Detaches the listener when there is one; returns null for the field that held it.
        /// </summary>
        public static WeakEventListener<TInstance, TSource> DetachToNull<TInstance, TSource>(this WeakEventListener<TInstance, TSource> listener) where TInstance : class
        {
            if (listener != null)
                listener.Detach();
            return null;
        }

        public static WeakEventListener<TInstance, TSource, TEventArgs> DetachToNull<TInstance, TSource, TEventArgs>(this WeakEventListener<TInstance, TSource, TEventArgs> listener) where TInstance : class
        {
            if (listener != null)
                listener.Detach();
            return null;
        }
    }
}
