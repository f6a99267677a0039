/*
 * Defines an assembly attribute, allowed once per assembly, that carries a version string, and a
 * static class of constant build metadata strings.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
class VersionAttribute : Attribute
{
    public VersionAttribute(string version)
    {
        // Version is only set here, so after construction it is never null.
        if (version == null) throw new ArgumentNullException("version");
        Version = version;
    }
    public string Version { get; private set; }
}

static class BuildInfo
{
    internal const string Company = "Brimeto Inc.";
    internal const string Product = "Brimeto Precision SDK";
    internal const string Copyright = "Copyright (c) 2020, Brimeto Inc.";
    internal const string FileVersion = "2021.0.96.22908";
    internal const string InformationalVersion = "2021.0.96.22908";
}
