/*
 * Declares a marker attribute with two boolean flags, hidden from editor listings and code
 * coverage. The generated Refit client class and its `Generated` holder carry it, and nothing
 * shown reads it.
 */
#nullable disable warnings
#pragma warning disable 1591

namespace ClientAppRefitInternalGenerated
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// AllowMultiple is not set, so the attribute can appear once per target.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Event |
        global::System.AttributeTargets.Method | global::System.AttributeTargets.Property |
        global::System.AttributeTargets.Field | global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum |
        global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    internal sealed class PreserveAttribute : global::System.Attribute
    {
        //
        // Fields
        //
        public bool AllMembers;

        /// <summary>
        /// Being public fields, both flags can be set as named arguments, e.g.
        /// `[Preserve(AllMembers = true)]`. The uses shown set neither flag, so both stay false.
        /// </summary>
        public bool Conditional;
    }
}
#pragma warning restore 1591
#nullable restore
