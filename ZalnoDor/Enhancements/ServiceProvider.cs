/*
 * Resolves services by their registered type from a process-wide container that holds ready
 * instances, factories and type mappings. Instances live in a ConcurrentDictionary read without a
 * lock, while factories and mappings sit in plain dictionaries guarded by one write lock.
 * TryResolve checks instances first, then factories, then mappings, and returns null when none
 * match; Resolve turns that null into an exception. A lazy singleton is a factory that stores its
 * result as an instance on first resolve and then removes itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZalnoDor.Core.Logging;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Service container for dependency injection (singleton)
    /// </summary>
    public sealed class ServiceContainer
    {
        private static readonly Lazy<ServiceContainer> s_instance = 
            new Lazy<ServiceContainer>(() => new ServiceContainer());
        public static ServiceContainer Instance => s_instance.Value;

        /// <summary>
        /// Read without the lock on the fast path of TryResolve and IsRegistered.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> _singletons;
        private readonly Dictionary<Type, Func<object>> _factories;
        private readonly Dictionary<Type, Type> _typeMap;
        private readonly object _writeLock = new object();

        private ServiceContainer()
        {
            _singletons = new ConcurrentDictionary<Type, object>();
            _factories = new Dictionary<Type, Func<object>>();
            _typeMap = new Dictionary<Type, Type>();
        }

        /// <summary>
        /// Register a singleton instance
        /// </summary>
        public void RegisterSingleton<TService>(TService instance) where TService : class
        {
            if (instance == null) throw new ArgumentNullException("instance");
            // Overwrites any earlier instance for this type. Because instances are checked first,
            // it also hides any factory or mapping for the same type.
            _singletons[typeof(TService)] = instance;
        }

        /// <summary>
        /// Register a service factory
        /// </summary>
        public void RegisterTransient<TService>(Func<TService> factory) where TService : class
        {
            if (factory == null) throw new ArgumentNullException("factory");
            lock (_writeLock)
            {
                // Wrapped so the stored delegate returns object. The factory runs again on every
                // resolve.
                _factories[typeof(TService)] = () => factory();
            }
        }

        /// <summary>
        /// Register a lazy singleton (created on first resolve)
        /// </summary>
        public void RegisterLazySingleton<TService>(Func<TService> factory) where TService : class
        {
            if (factory == null) throw new ArgumentNullException("factory");
            lock (_writeLock)
            {
                // TryResolve calls this delegate while holding the write lock, so only one thread
                // creates the instance; later resolves find it in _singletons.
                _factories[typeof(TService)] = () =>
                {
                    var instance = factory();
                    // If the factory returns null, null is stored. TryResolve then keeps returning
                    // null from the instance check, and Resolve throws.
                    _singletons[typeof(TService)] = instance;
                    _factories.Remove(typeof(TService));
                    return instance;
                };
            }
        }

        /// <summary>
        /// Register a type mapping
        /// </summary>
        public void Register<TService, TImplementation>() 
            where TService : class 
            where TImplementation : class, TService, new()
        {
            lock (_writeLock)
            {
                // The new() constraint guarantees a public parameterless constructor, so Activator
                // can build a fresh object on each resolve.
                _typeMap[typeof(TService)] = typeof(TImplementation);
            }
        }

        /// <summary>
        /// Resolve a service by type
        /// </summary>
        public TService Resolve<TService>() where TService : class
        {
            var service = TryResolve<TService>();
            if (service == null)
            {
                // Also reached when a factory returns null, not only when the type is
                // unregistered.
                throw new InvalidOperationException($"Service {typeof(TService).Name} is not registered.");
            }
            return service;
        }

        /// <summary>
        /// Try to resolve a service by type
        /// </summary>
        public TService TryResolve<TService>() where TService : class
        {
            // Check singletons first
            if (_singletons.TryGetValue(typeof(TService), out var instance))
            {
                // Fast path without the lock for types already holding an instance.
                return (TService)instance;
            }

            // Check factories
            lock (_writeLock)
            {
                // Double-check singletons after acquiring lock (another thread may have created it)
                if (_singletons.TryGetValue(typeof(TService), out instance))
                {
                    return (TService)instance;
                }
                // The factory runs while the lock is held. A factory that resolves another
                // factory-backed service re-enters the same lock, which Monitor allows on the same
                // thread.
                if (_factories.TryGetValue(typeof(TService), out var factory))
                {
                    return (TService)factory();
                }

                // Check type mapping
                if (_typeMap.TryGetValue(typeof(TService), out var implType))
                {
                    // A mapping produces a new instance each time it is resolved.
                    return (TService)Activator.CreateInstance(implType);
                }
            }

            return null;
        }

        /// <summary>
        /// Check if a service is registered
        /// </summary>
        public bool IsRegistered<TService>() where TService : class
        {
            // A lazy singleton counts as registered both before its first resolve, as a factory,
            // and after it, as an instance.
            if (_singletons.ContainsKey(typeof(TService)))
                return true;
                
            lock (_writeLock)
            {
                return _factories.ContainsKey(typeof(TService)) ||
                       _typeMap.ContainsKey(typeof(TService));
            }
        }

        /// <summary>
        /// Unregister a service
        /// </summary>
        public void Unregister<TService>() where TService : class
        {
            object removed;
            // Removes the type from all three stores, so no earlier registration of any kind
            // remains for it.
            _singletons.TryRemove(typeof(TService), out removed);
            
            lock (_writeLock)
            {
                _factories.Remove(typeof(TService));
                _typeMap.Remove(typeof(TService));
            }
        }

        /// <summary>
        /// Clear all registrations
        /// </summary>
        public void Clear()
        {
            // Only drops the references; the stored instances are not disposed.
            _singletons.Clear();
            lock (_writeLock)
            {
                _factories.Clear();
                _typeMap.Clear();
            }
        }
    }
}
