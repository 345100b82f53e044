// Stand-in for XLabs.Ioc as this app calls it: a simple container of registrations resolved by
// type, and the app-wide resolver.
using System;
using System.Collections.Generic;

namespace XLabs.Ioc
{
    public interface IResolver
    {
        T Resolve<T>() where T : class;
    }

    public class SimpleContainer
    {
        readonly Dictionary<Type, Func<IResolver, object>> mRegistrations = new Dictionary<Type, Func<IResolver, object>>();
        readonly Resolver mResolver;

        public SimpleContainer()
        {
            mResolver = new Resolver(this);
        }

        public SimpleContainer Register<T>(T instance) where T : class
        {
            mRegistrations[typeof(T)] = r => instance;
            return this;
        }

        /// <summary>
        /// The function runs at each resolve.
        /// </summary>
        public SimpleContainer Register<T>(Func<IResolver, T> func) where T : class
        {
            mRegistrations[typeof(T)] = func;
            return this;
        }

        /// <summary>
        /// One instance, made at the first resolve.
        /// </summary>
        public SimpleContainer RegisterSingle<TInterface, T>() where TInterface : class where T : class, TInterface, new()
        {
            var instance = new Lazy<T>(() => new T());
            mRegistrations[typeof(TInterface)] = r => instance.Value;
            return this;
        }

        /// <summary>
        /// A resolver over this container; it sees registrations made after it was taken.
        /// </summary>
        public IResolver GetResolver()
        {
            return mResolver;
        }

        class Resolver : IResolver
        {
            readonly SimpleContainer mContainer;

            public Resolver(SimpleContainer container)
            {
                mContainer = container;
            }

            public T Resolve<T>() where T : class
            {
                Func<IResolver, object> func;
                return mContainer.mRegistrations.TryGetValue(typeof(T), out func) ? (T)func(this) : null;
            }
        }
    }

    public static class Resolver
    {
        static IResolver sResolver;

        public static void SetResolver(IResolver resolver)
        {
            sResolver = resolver;
        }

        public static void ResetResolver(IResolver resolver)
        {
            sResolver = resolver;
        }

        public static T Resolve<T>() where T : class
        {
            if (sResolver == null)
            {
                throw new InvalidOperationException("The resolver has not been set.");
            }
            return sResolver.Resolve<T>();
        }
    }
}
