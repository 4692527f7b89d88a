// Stand-in for the platform's component model: component attributes, zones, and a container with
// constructor injection. Written for this tool from its callers; not the platform's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  public enum ComponentLevel { Environment, Shell, Solution }

  [AttributeUsage(AttributeTargets.Class)]
  public abstract class ComponentAttribute : Attribute
  {
    protected ComponentAttribute(ComponentLevel level) { Level = level; }
    public ComponentLevel Level { get; }
  }

  public sealed class ShellComponentAttribute : ComponentAttribute
  {
    /// <summary>
    /// The instantiation argument is dropped here, so Compose creates every shell component
    /// eagerly; in the platform this value decides when and on which thread the component is
    /// created.
    /// </summary>
    public ShellComponentAttribute(Parts.Instantiation instantiation = Parts.Instantiation.Container) : base(ComponentLevel.Shell) { }
  }
}

namespace JetBrains.Application.Parts
{
  public enum Instantiation { Container, ContainerAsyncAnyThreadSafe, DemandAnyThreadSafe }
}

namespace JetBrains.Application.Environment
{
  public sealed class EnvironmentComponentAttribute : ComponentAttribute
  {
    public EnvironmentComponentAttribute() : base(ComponentLevel.Environment) { }
  }

  [AttributeUsage(AttributeTargets.Class)] public sealed class ZoneActivatorAttribute : Attribute { }

  /// <summary>Turns zone T on while ActivatorEnabled says so.</summary>
  public interface IActivate<T> where T : IZone
  {
    bool ActivatorEnabled();
  }

  public sealed class EnvironmentPartCatalogSet { }
}

namespace JetBrains.Application.BuildScript.Application.Zones
{
  public interface IZone { }

  /// <summary>The components under a zone marker load only when T is active.</summary>
  public interface IRequire<T> where T : IZone { }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute
  {
    public ZoneMarkerAttribute(params Type[] requiredZones) { RequiredZones = requiredZones; }
    public Type[] RequiredZones { get; }
  }
}

namespace JetBrains.ProjectModel
{
  public sealed class SolutionComponentAttribute : ComponentAttribute { public SolutionComponentAttribute() : base(ComponentLevel.Solution) { } }
  public sealed class SolutionInstanceComponentAttribute : ComponentAttribute { public SolutionInstanceComponentAttribute() : base(ComponentLevel.Solution) { } }
}

namespace JetBrains.ProjectModel.ProjectsHost
{
  public sealed class ProjectsHostComponentAttribute : ComponentAttribute { public ProjectsHostComponentAttribute() : base(ComponentLevel.Solution) { } }
}

namespace JetBrains.ReSharper.Psi
{
  public sealed class PsiComponentAttribute : ComponentAttribute { public PsiComponentAttribute() : base(ComponentLevel.Solution) { } }
}

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis
{
  public sealed class SolutionAnalysisComponentAttribute : ComponentAttribute { public SolutionAnalysisComponentAttribute() : base(ComponentLevel.Solution) { } }
}

namespace JetBrains.Application.Components
{
  public interface IComponentContainer
  {
    T GetComponent<T>();
  }

  /// <summary>Marks that the implementing component takes the place of T.</summary>
  public interface IHideImplementation<T> { }

  public interface IImmutableEnumerable<out T> : IEnumerable<T> { }

  public interface IContainerComposing { }

  [AttributeUsage(AttributeTargets.Method)] public sealed class PublicStaticIntMainAttribute : Attribute { }

  public interface IInitializationStrategy
  {
    void Wait(Action ready, Lifetime lifetime);
  }

  /// <summary>The component classes of the given assemblies and the zones that let them load.</summary>
  public sealed class PartCatalog
  {
    private readonly Type[] myTypes;
    private readonly HashSet<Type> myActiveZones = new HashSet<Type>();

    public PartCatalog(IEnumerable<Assembly> assemblies, Type hostZone)
    {
      myTypes = assemblies.Distinct().SelectMany(assembly => assembly.GetTypes()).ToArray();
      AddZone(hostZone);
      // Activators may switch on zones that let further activators load.
      for (var changed = true; changed;)
      {
        changed = false;
        foreach (var type in myTypes.Where(t => t.IsDefined(typeof(ZoneActivatorAttribute), false) && IsLoadable(t)))
        {
          var activated = type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActivate<>))
            .Select(i => i.GetGenericArguments()[0]).Where(zone => !myActiveZones.Contains(zone)).ToList();
          if (activated.Count == 0) continue;
          var activator = Activator.CreateInstance(type, true);
          if (!(bool)type.GetMethod("ActivatorEnabled").Invoke(activator, null)) continue;
          activated.ForEach(AddZone);
          changed = true;
        }
      }
    }


    private void AddZone(Type zone)
    {
      if (!myActiveZones.Add(zone)) return;
      foreach (var inherited in zone.GetInterfaces()) AddZone(inherited);
    }

    /// <summary>A class loads when its own zone marker's zones and those of its nearest namespace marker are active.</summary>
    public bool IsLoadable(Type type)
    {
      var required = type.GetCustomAttribute<ZoneMarkerAttribute>()?.RequiredZones ?? Type.EmptyTypes;
      var marker = myTypes.Where(t => t.Assembly == type.Assembly && t.IsDefined(typeof(ZoneMarkerAttribute), false)
                                      && t.GetInterfaces().Any(IsRequire) && Encloses(t.Namespace, type.Namespace))
        .OrderByDescending(t => t.Namespace?.Length ?? 0).FirstOrDefault();
      var markerZones = marker?.GetInterfaces().Where(IsRequire).Select(i => i.GetGenericArguments()[0]) ?? Type.EmptyTypes;
      return required.Concat(markerZones).All(myActiveZones.Contains);
    }

    private static bool IsRequire(Type i) => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequire<>);

    private static bool Encloses(string outer, string inner)
      => string.IsNullOrEmpty(outer) || inner == outer || (inner ?? "").StartsWith(outer + ".", StringComparison.Ordinal);

    /// <summary>Loadable components of a level, less those that a derived or hiding component replaces.</summary>
    public IList<Type> Components(ComponentLevel level)
    {
      var all = myTypes.Where(t => !t.IsAbstract && t.GetCustomAttribute<ComponentAttribute>(false) != null && IsLoadable(t)).ToList();
      var hidden = all.SelectMany(t => t.GetInterfaces())
        .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHideImplementation<>))
        .Select(i => i.GetGenericArguments()[0]).ToHashSet();
      return all.Where(t => t.GetCustomAttribute<ComponentAttribute>(false).Level == level && !hidden.Contains(t)
                            && !all.Any(other => other != t && t.IsAssignableFrom(other))).ToList();
    }

    public IEnumerable<MethodInfo> EntryPoints()
      => myTypes.Where(IsLoadable).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
        .Where(m => m.IsDefined(typeof(PublicStaticIntMainAttribute), false));
  }

  /// <summary>Creates components with constructor injection; what it lacks it asks its parent for.</summary>
  public sealed class ComponentContainer : IComponentContainer
  {
    private readonly string myName;
    private readonly ComponentContainer myParent;
    private readonly IList<Type> myTypes;
    private readonly List<object> myInstances = new List<object>();
    private readonly Dictionary<Type, object> myCreated = new Dictionary<Type, object>();

    public ComponentContainer(string name, ComponentContainer parent, Lifetime lifetime, IList<Type> types)
    {
      myName = name;
      myParent = parent;
      Lifetime = lifetime;
      myTypes = types;
      Register(this);
    }

    public Lifetime Lifetime { get; }

    public void Register(object instance)
    {
      lock (this) myInstances.Add(instance);
    }

    /// <summary>Creates every component of this level.</summary>
    public void Compose()
    {
      foreach (var type in myTypes) GetOrCreate(type);
    }

    public T GetComponent<T>() => (T)GetComponent(typeof(T));

    public object GetComponent(Type type)
      => TryGetComponent(type) ?? throw new InvalidOperationException($"{myName} container has no component of type {type.FullName}");

    public object TryGetComponent(Type type)
    {
      lock (this)
      {
        var instance = myInstances.FirstOrDefault(type.IsInstanceOfType);
        if (instance != null) return instance;
        var candidate = myTypes.FirstOrDefault(type.IsAssignableFrom);
        if (candidate != null) return GetOrCreate(candidate);
      }
      return myParent?.TryGetComponent(type);
    }

    public IEnumerable<object> GetAll(Type type)
    {
      var own = new List<object>();
      lock (this)
      {
        own.AddRange(myInstances.Where(type.IsInstanceOfType));
        foreach (var candidate in myTypes.Where(type.IsAssignableFrom))
        {
          var component = GetOrCreate(candidate);
          if (!own.Contains(component)) own.Add(component);
        }
      }
      return (myParent?.GetAll(type) ?? Enumerable.Empty<object>()).Concat(own).ToList();
    }

    private object GetOrCreate(Type type)
    {
      lock (this)
      {
        if (myCreated.TryGetValue(type, out var existing)) return existing;
        var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
          .OrderByDescending(c => c.IsPublic).ThenByDescending(c => c.GetParameters().Length).First();
        var arguments = constructor.GetParameters().Select(p => Resolve(p, type)).ToArray();
        var component = constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null);
        myCreated[type] = component;
        if (component is IDisposable disposable) Lifetime.OnTermination(disposable);
        return component;
      }
    }

    public object Resolve(ParameterInfo parameter, MemberInfo owner)
    {
      var type = parameter.ParameterType;
      if (type == typeof(Lifetime)) return Lifetime;
      if (type.IsGenericType)
      {
        var definition = type.GetGenericTypeDefinition();
        var argument = type.GetGenericArguments()[0];
        if (definition == typeof(IEnumerable<>) || definition == typeof(IImmutableEnumerable<>))
          return Activator.CreateInstance(typeof(ImmutableEnumerable<>).MakeGenericType(argument), GetAll(argument));
        if (definition == typeof(ILazy<>))
          return Activator.CreateInstance(typeof(LazyComponent<>).MakeGenericType(argument), this);
      }
      var component = TryGetComponent(type);
      if (component != null || parameter.IsOptional) return component ?? parameter.DefaultValue;
      throw new InvalidOperationException($"{myName} container can't create {owner}: nothing serves {type.FullName} for '{parameter.Name}'");
    }

    private sealed class ImmutableEnumerable<T> : IImmutableEnumerable<T>
    {
      private readonly List<T> myItems;
      public ImmutableEnumerable(IEnumerable<object> items) { myItems = items.Cast<T>().ToList(); }
      public IEnumerator<T> GetEnumerator() => myItems.GetEnumerator();
      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed class LazyComponent<T> : ILazy<T>
    {
      private readonly System.Lazy<T> myValue;
      public LazyComponent(ComponentContainer container) { myValue = new System.Lazy<T>(() => container.GetComponent<T>()); }
      public T Value => myValue.Value;
    }
  }
}
