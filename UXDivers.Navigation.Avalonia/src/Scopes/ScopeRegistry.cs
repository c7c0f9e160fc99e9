/*
 * Ties navigation scopes to Avalonia controls through two attached properties. ScopeDefinition
 * chooses the scope definition for a control. ScopeId holds the id of the scope registered for it
 * and inherits down the tree, so descendants resolve services from the same scope. Changing
 * ScopeDefinition unregisters the old scope and registers a new one in the global IScopeRegistry
 * taken from ServiceLocator. The scope is unregistered again when a Window closes, or when any
 * other control leaves the visual tree. GetScopeService resolves services from the scope an id
 * names, and falls back to the global container only when no registry exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Scopes;

namespace UXDivers.Navigation.Avalonia.Scopes
{
    public class ScopeRegistry
    {
        /// <summary>
        /// ScopeId is registered with inherits: true, so a child with no value of its own reads its
        /// nearest ancestor's id. ScopeDefinition does not inherit.
        /// </summary>
        public static readonly AttachedProperty<string?> ScopeIdProperty;
        public static readonly AttachedProperty<string?> ScopeDefinitionProperty;


        static ScopeRegistry()
        {
            ScopeIdProperty = AvaloniaProperty.RegisterAttached<ScopeRegistry, Control, string?>(
                "ScopeId",
                null,
                inherits: true);
            ScopeDefinitionProperty = AvaloniaProperty.RegisterAttached<ScopeRegistry, Control, string?>(
                "ScopeDefinition",
                null,
                inherits: false);

            // This class handler runs for every Control whose ScopeDefinition changes, including
            // values set in markup.
            ScopeDefinitionProperty.Changed.AddClassHandler<Control>((control, args) => OnScopeDefinitionChanged(args));
        }

        public static string? GetScopeId(Control control)
        {
            return control.GetValue(ScopeIdProperty);
        }

        public static void SetScopeId(Control control, string? scopeId)
        {
            control.SetValue(ScopeIdProperty, scopeId);
        }

        public static string? GetScopeDefinition(Control control)
        {
            return control.GetValue(ScopeDefinitionProperty);
        }

        public static void SetScopeDefinition(Control control, string? scopeDefinition)
        {
            control.SetValue(ScopeDefinitionProperty, scopeDefinition);
        }

        public static T? GetScopeService<T>(Control control) where T : class
        {
            return GetScopeService<T>(GetScopeId(control));
        }

        /// <summary>
        /// With a null id, the global service is returned only when no scope registry is
        /// registered. If a registry exists, a null id yields null with no fallback. An id the
        /// registry does not know also yields null.
        /// </summary>
        public static T? GetScopeService<T>(string? scopeId) where T : class
        {
            var registry = GetScopeRegistry();
            if (scopeId == null)
            {
                return registry == null ? GetGlobalService<T>() : (T?)null;
            }
            var scope = registry?.GetScope(scopeId);
            return scope?.Services.GetService<T>();
        }

        /// <summary>
        /// Returns false when no registry exists or TryRegisterScope declines. On success, the new
        /// id is written to ScopeId and an unregistration handler is attached.
        /// </summary>
        public static bool TryPrepareControlWithScope(Control control, out IScope? scope)
        {
            ArgumentNullException.ThrowIfNull(control, nameof(control));

            scope = null;

            IScopeRegistry? scopeRegistry = GetScopeRegistry();
            if (scopeRegistry is null)
            {
                return false;
            }

            // register the scope using the hashcode as an identifier
            var identifier = control.GetHashCode().ToString();
            // Without an explicit definition, the control's full type name, for example
            // "MyApp.Views.MainView", is used as the definition name.
            var scopeDefinition = GetScopeDefinition(control) ?? control.GetType().FullName!;
            if (!scopeRegistry.TryRegisterScope(scopeDefinition, identifier, out scope))
            {
                return false;
            }

            // The id stored on the control is the one on the scope the registry returned, not the
            // hash-code identifier passed in.
            var scopeId = scope.Id;
            SetScopeId(control, scopeId);

            // A Window's scope is released when the window closes. Any other control's scope is
            // released when it is detached from the visual tree.
            if (control is Window window)
            {
                window.Closed += (_, _) => scopeRegistry.UnregisterScope(scopeId);
            }
            else
            {
                control.DetachedFromVisualTree += (_, _) => scopeRegistry.UnregisterScope(scopeId);
            }

            return true;
        }

        private static IScopeRegistry? GetScopeRegistry()
        {
            return GetGlobalService<IScopeRegistry>();
        }

        private static T? GetGlobalService<T>()
        {
            return ServiceLocator.Services.GetService<T>();
        }

        /// <summary>
        /// Does nothing in the designer or when no registry exists. A previous string value
        /// unregisters the scope named by ScopeId. A new string value registers a fresh scope.
        /// Setting the property to null therefore only removes the scope.
        /// </summary>
        private static void OnScopeDefinitionChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Sender is not Control control || Design.IsDesignMode)
            {
                return;
            }

            if (GetScopeRegistry() == null)
            {
                return;
            }

            // remove the old scope, if any
            if (e.OldValue is string)
            {
                TryRemoveControlScope(control);
            }

            // add the new scope, if any
            if (e.NewValue is string)
            {
                TryPrepareControlWithScope(control, out _);
            }
        }

        /// <summary>
        /// Unregisters the scope whose id ScopeId currently returns for the control. It does
        /// nothing when there is no registry or no id.
        /// </summary>
        private static void TryRemoveControlScope(Control control)
        {
            ArgumentNullException.ThrowIfNull(control, nameof(control));

            IScopeRegistry? scopeRegistry = GetScopeRegistry();
            if (scopeRegistry is null)
            {
                return;
            }

            string? scopeId = GetScopeId(control);
            if (scopeId is null)
            {
                return;
            }

            scopeRegistry.UnregisterScope(scopeId);
        }
    }
}
