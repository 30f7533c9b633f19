using System;

namespace CYNOVIA.Phone.Ads.Utils
{
    /// <summary>
    /// Holds an instance weakly for a listener, so an event source does not keep it alive. Once
    /// the instance is gone, or Detach is called, the listener runs its detach action once and
    /// reaches nobody after that.
    /// </summary>
    public abstract class WeakEventListenerBase<TInstance> where TInstance : class
    {
        private readonly WeakReference<TInstance> instance;
        private bool detached;

        protected WeakEventListenerBase(TInstance instance)
        {
            this.instance = new WeakReference<TInstance>(instance);
        }

        /// <summary>
        /// The instance while it lives and the listener is attached, else null; a listener whose
        /// instance is gone detaches here.
        /// </summary>
        protected TInstance Target()
        {
            TInstance target;
            if (detached)
                return null;
            if (instance.TryGetTarget(out target))
                return target;
            Detach();
            return null;
        }

        public void Detach()
        {
            if (detached)
                return;
            detached = true;
            OnDetached();
        }

        /// <summary>Runs the detach action once and drops both actions.</summary>
        protected abstract void OnDetached();
    }

    /// <summary>
    /// Passes an event source's callbacks on to an instance that it holds weakly.
    /// </summary>
    public class WeakEventListener<TInstance, TSource> : WeakEventListenerBase<TInstance> where TInstance : class
    {
        public WeakEventListener(TInstance instance) : base(instance)
        {
        }

        public Action<TInstance, TSource> OnEventAction { get; set; }

        public Action<WeakEventListener<TInstance, TSource>> OnDetachAction { get; set; }

        public void OnEvent(TSource source)
        {
            TInstance target = Target();
            if (target != null && OnEventAction != null)
                OnEventAction(target, source);
        }

        protected override void OnDetached()
        {
            if (OnDetachAction != null)
                OnDetachAction(this);
            OnDetachAction = null;
            OnEventAction = null;
        }
    }

    /// <summary>
    /// The same for events that carry arguments.
    /// </summary>
    public class WeakEventListener<TInstance, TSource, TEventArgs> : WeakEventListenerBase<TInstance> where TInstance : class
    {
        public WeakEventListener(TInstance instance) : base(instance)
        {
        }

        public Action<TInstance, TSource, TEventArgs> OnEventAction { get; set; }

        public Action<WeakEventListener<TInstance, TSource, TEventArgs>> OnDetachAction { get; set; }

        public void OnEvent(TSource source, TEventArgs eventArgs)
        {
            TInstance target = Target();
            if (target != null && OnEventAction != null)
                OnEventAction(target, source, eventArgs);
        }

        protected override void OnDetached()
        {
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
