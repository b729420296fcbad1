namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler and runtime recognize this attribute by its full name alone, so declaring it
    /// here lets the assembly attribute in PluginInfo.cs compile without a library that ships it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
