using System;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// Marks a static, parameterless method to be run by
/// <see cref="SnapshotRegistry.DiscoverProviders"/>, which registers every such method in the
/// assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class SnapshotProviderAttribute : Attribute;
