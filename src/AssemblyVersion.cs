/*
 * Declares four assembly-level attributes that carry a product version, a build label, a build
 * time and a time-out date. The two date attributes parse their strings in the constructor.
 */
using System;
using System.Globalization;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyProductVersionAttribute : Attribute
{
    public AssemblyProductVersionAttribute(string productVersion)
    {
        ProductVersion = productVersion;
    }

    public String ProductVersion { get; private set; }

    public override string ToString()
    {
        return "ProductVersion: " + ProductVersion;
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyBuildLabelAttribute : Attribute
{
    public AssemblyBuildLabelAttribute(string buildLabel)
    {
        BuildLabel = buildLabel;
    }

    public String BuildLabel { get; private set; }

    public override string ToString()
    {
        return "BuildLabel: " + BuildLabel;
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyBuildTimeAttribute : Attribute
{
    public AssemblyBuildTimeAttribute(string buildTime)
    {
        var provider = new CultureInfo("en-US", false);
        // Parsing uses en-US, month before day, whatever the machine culture; a string that does
        // not parse throws FormatException when the attribute is constructed.
        BuildTime = DateTime.Parse(buildTime, provider);
    }

    public DateTime BuildTime { get; private set; }

    public override string ToString()
    {
        // Output is formatted with the current culture, so the text differs between machines even
        // though parsing does not.
        return "BuildTime: " + BuildTime.ToString(CultureInfo.CurrentCulture);
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyTimeOutDateAttribute : Attribute
{
    public AssemblyTimeOutDateAttribute(string timeOutDate)
    {
        var provider = new CultureInfo("en-US", false);
        TimeOutDate = DateTime.Parse(timeOutDate, provider);
    }

    public DateTime TimeOutDate { get; private set; }

    public override string ToString()
    {
        return "TimeOutDate: " + TimeOutDate.ToString(CultureInfo.CurrentCulture);
    }
}
