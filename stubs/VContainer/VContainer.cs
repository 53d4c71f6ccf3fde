// Small working replacement of the VContainer DI library: constructors are really injected, then
// [Inject] fields, properties and methods of what it constructs or was given as a component,
// registrations live in a builder, a LifetimeScope (a MonoBehaviour) builds its container in Awake
// through a virtual Configure, child scopes resolve through their parent, and a scope disposes
// what it created.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VContainer
{
    public enum Lifetime
    {
        Transient,
        Singleton,
        Scoped
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class InjectAttribute : Attribute
    {
    }

    public class VContainerException : Exception
    {
        public VContainerException(Type type, string message) : base(message) { InvalidType = type; }
        public Type InvalidType { get; }
    }

    /// <summary>
    /// Only Resolve is declared here; VContainer's resolver also offers Inject and CreateScope.
    /// </summary>
    public interface IObjectResolver : IDisposable
    {
        /// <summary>
        /// The key is ignored in this stub; VContainer uses it to pick a registration that was made
        /// with a key.
        /// </summary>
        object Resolve(Type type, object key = null);
    }

    public static class ObjectResolverExtensions
    {
        public static T Resolve<T>(this IObjectResolver resolver) => (T)resolver.Resolve(typeof(T));
    }

    public interface IContainerBuilder
    {
        RegistrationBuilder Register<T>(Lifetime lifetime);
        RegistrationBuilder Register(Type type, Lifetime lifetime);
        RegistrationBuilder RegisterInstance<T>(T instance);
        RegistrationBuilder RegisterComponent<T>(T component);
    }

    public sealed class RegistrationBuilder
    {
        internal readonly Type ImplementationType;
        internal readonly Lifetime Lifetime;
        internal readonly object Instance;
        internal bool InjectOnBuild;
        internal readonly List<Type> InterfaceTypes = new List<Type>();
        internal readonly Dictionary<Type, object> Parameters = new Dictionary<Type, object>();

        internal RegistrationBuilder(Type implementationType, Lifetime lifetime, object instance = null)
        {
            ImplementationType = implementationType;
            Lifetime = lifetime;
            Instance = instance;
        }

        public RegistrationBuilder As<T>() => As(typeof(T));
        public RegistrationBuilder As<T1, T2>() => As(typeof(T1)).As(typeof(T2));
        public RegistrationBuilder AsSelf() => As(ImplementationType);

        public RegistrationBuilder As(params Type[] types)
        {
            foreach (var type in types)
            {
                if (!type.IsAssignableFrom(ImplementationType) && (Instance == null || !type.IsInstanceOfType(Instance)))
                {
                    throw new VContainerException(type, $"{ImplementationType} is not assignable from {type}");
                }

                if (!InterfaceTypes.Contains(type)) InterfaceTypes.Add(type);
            }

            return this;
        }

        public RegistrationBuilder WithParameter<T>(T value)
        {
            Parameters[typeof(T)] = value;
            return this;
        }
    }

    public sealed class ContainerBuilder : IContainerBuilder
    {
        internal readonly List<RegistrationBuilder> Registrations = new List<RegistrationBuilder>();

        public RegistrationBuilder Register<T>(Lifetime lifetime) => Register(typeof(T), lifetime);

        public RegistrationBuilder Register(Type type, Lifetime lifetime) => Add(new RegistrationBuilder(type, lifetime));

        public RegistrationBuilder RegisterInstance<T>(T instance) => Add(new RegistrationBuilder(typeof(T), Lifetime.Singleton, instance));

        public RegistrationBuilder RegisterComponent<T>(T component) => Add(new RegistrationBuilder(typeof(T), Lifetime.Singleton, component) { InjectOnBuild = true });

        private RegistrationBuilder Add(RegistrationBuilder registration)
        {
            Registrations.Add(registration);
            return registration;
        }

        internal Container Build(Container parent) => new Container(this, parent);
    }

    internal sealed class Container : IObjectResolver
    {
        private readonly Container parent;
        private readonly Dictionary<Type, RegistrationBuilder> registrations = new Dictionary<Type, RegistrationBuilder>();
        private readonly Dictionary<RegistrationBuilder, object> instances = new Dictionary<RegistrationBuilder, object>();
        private readonly List<IDisposable> created = new List<IDisposable>();
        private readonly HashSet<Type> resolving = new HashSet<Type>();
        private bool disposed;

        internal Container(ContainerBuilder builder, Container parent)
        {
            this.parent = parent;
            foreach (var registration in builder.Registrations)
            {
                var types = registration.InterfaceTypes.Count > 0 ? registration.InterfaceTypes : new List<Type> { registration.ImplementationType };
                // A second registration under the same type replaces the first here, so only the
                // last one is resolved; VContainer keeps all of them so they can be resolved
                // together as IEnumerable<T> or IReadOnlyList<T>.
                foreach (var type in types) registrations[type] = registration;
            }

            foreach (var registration in builder.Registrations.Where(r => r.InjectOnBuild)) Inject(registration.Instance);
        }

        public object Resolve(Type type, object key = null)
        {
            if (disposed) throw new ObjectDisposedException(nameof(IObjectResolver));
            if (type == typeof(IObjectResolver)) return this;
            if (TryFind(type, out var registration, out var owner)) return Get(registration, owner);
            throw new VContainerException(type, $"No such registration of type: {type}");
        }

        private bool TryFind(Type type, out RegistrationBuilder registration, out Container owner)
        {
            for (var c = this; c != null; c = c.parent)
            {
                if (c.registrations.TryGetValue(type, out registration))
                {
                    owner = c;
                    return true;
                }
            }

            registration = null;
            owner = null;
            return false;
        }

        private object Get(RegistrationBuilder registration, Container owner)
        {
            if (registration.Instance != null) return registration.Instance;
            if (registration.Lifetime == Lifetime.Transient) return Create(registration);
            // A singleton lives in the scope that registered it; a scoped one in the scope asked.
            var holder = registration.Lifetime == Lifetime.Singleton ? owner : this;
            if (holder.instances.TryGetValue(registration, out var existing)) return existing;
            var instance = holder.Create(registration);
            holder.instances[registration] = instance;
            return instance;
        }

        private object Create(RegistrationBuilder registration)
        {
            var type = registration.ImplementationType;
            if (!resolving.Add(type)) throw new VContainerException(type, $"Circular dependency detected! type: {type}");
            try
            {
                var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var constructor = constructors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute)))
                    ?? constructors.Where(c => c.IsPublic).OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                    ?? throw new VContainerException(type, $"Type does not found injectable constructor, type: {type}");
                var arguments = constructor.GetParameters().Select(p => Argument(registration, p)).ToArray();
                object instance = constructor.Invoke(arguments);
                Inject(instance);
                if (instance is IDisposable disposable) created.Add(disposable);
                return instance;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw new VContainerException(type, $"Failed to create {type}: {e.InnerException.Message}");
            }
            finally
            {
                resolving.Remove(type);
            }
        }

        /// <summary>Fills [Inject] fields, then properties, then calls [Inject] methods, base type first.</summary>
        private void Inject(object instance)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var types = new List<Type>();
            for (var t = instance.GetType(); t != null && t != typeof(object); t = t.BaseType) types.Insert(0, t);
            foreach (var type in types)
            {
                foreach (var field in type.GetFields(flags).Where(f => f.IsDefined(typeof(InjectAttribute)))) field.SetValue(instance, Resolve(field.FieldType));
                foreach (var property in type.GetProperties(flags).Where(p => p.IsDefined(typeof(InjectAttribute)))) property.SetValue(instance, Resolve(property.PropertyType));
                foreach (var method in type.GetMethods(flags).Where(m => m.IsDefined(typeof(InjectAttribute))))
                {
                    method.Invoke(instance, method.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
                }
            }
        }

        private object Argument(RegistrationBuilder registration, ParameterInfo parameter)
        {
            if (registration.Parameters.TryGetValue(parameter.ParameterType, out var value)) return value;
            if (parameter.ParameterType == typeof(IObjectResolver) || TryFind(parameter.ParameterType, out _, out _)) return Resolve(parameter.ParameterType);
            if (parameter.HasDefaultValue) return parameter.DefaultValue;
            throw new VContainerException(parameter.ParameterType,
                $"Failed to resolve {registration.ImplementationType} : No such registration of type: {parameter.ParameterType}");
        }

        /// <summary>Disposes what this scope created, newest first.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            for (int i = created.Count - 1; i >= 0; i--) created[i].Dispose();
            created.Clear();
            instances.Clear();
        }
    }
}

namespace VContainer.Unity
{
    public class LifetimeScope : MonoBehaviour, IDisposable
    {
        private Action<IContainerBuilder> extraInstaller;

        public bool autoRun = true;
        /// <summary>
        /// Set only by CreateChild in this stub; VContainer can also take the parent from the
        /// scope's parent reference.
        /// </summary>
        public LifetimeScope Parent { get; private set; }
        public IObjectResolver Container { get; private set; }

        protected virtual void Awake()
        {
            if (autoRun && Container == null) Build();
        }

        protected virtual void OnDestroy() => DisposeCore();

        protected virtual void Configure(IContainerBuilder builder)
        {
        }

        public void Build()
        {
            if (Container != null) return;
            var builder = new ContainerBuilder();
            Configure(builder);
            extraInstaller?.Invoke(builder);
            // Nothing is run once the container is built; VContainer also starts the entry points
            // registered in the scope at this point.
            Container = builder.Build(Parent?.Container as Container);
        }

        public LifetimeScope CreateChild(Action<IContainerBuilder> installation = null, string childScopeName = null)
        {
            if (Container == null) Build();
            var go = new GameObject(childScopeName ?? "LifetimeScope (Child)");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            var child = go.AddComponent<LifetimeScope>();
            child.Parent = this;
            child.extraInstaller = installation;
            go.SetActive(true);
            if (child.Container == null) child.Build();
            return child;
        }

        public void Dispose()
        {
            DisposeCore();
            if (this != null) Destroy(gameObject);
        }

        public void DisposeCore()
        {
            Container?.Dispose();
            Container = null;
        }
    }
}
