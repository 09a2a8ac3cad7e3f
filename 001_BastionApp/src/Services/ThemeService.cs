/*
 * Switches the running application between three fixed colour schemes. It sets Avalonia's light or
 * dark theme variant and writes the same twelve named colours, each with a matching brush, into
 * the application's resource dictionary. A shared instance records the chosen theme and announces
 * it through an event after the resources are written, so listeners read the new values when
 * notified.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using System;

namespace Bastion.App.Services
{
    /// <summary>
    /// Available visual design themes.
    /// </summary>
    public enum AppTheme
    {
        Dark,
        HighContrastDark,
        CleanLight
    }

    /// <summary>
    /// Service providing dynamic application theme switching.
    /// </summary>
    public class ThemeService
    {
        /// <summary>
        /// Shared instance; the implicit public constructor still allows other instances, each with
        /// its own CurrentTheme and event.
        /// </summary>
        public static ThemeService Instance { get; } = new();

        /// <summary>
        /// Starts as Dark without writing any resources; resource values change only when
        /// ApplyTheme runs.
        /// </summary>
        public AppTheme CurrentTheme { get; private set; } = AppTheme.Dark;

        public event Action<AppTheme>? ThemeChanged;

        public void ApplyTheme(AppTheme theme)
        {
            // CurrentTheme is updated before the null check, so with no Application yet the theme
            // is recorded, no resources are set and ThemeChanged is not raised.
            CurrentTheme = theme;

            var app = Application.Current;
            if (app == null) return;

            // Every case writes the same twelve keys, so a switch replaces each value instead of
            // leaving some from the previous theme. An enum value outside the three cases writes
            // nothing but still raises ThemeChanged.
            switch (theme)
            {
                case AppTheme.Dark:
                    app.RequestedThemeVariant = ThemeVariant.Dark;
                    SetColorToken(app, "AppBgColor", "#121214");
                    SetColorToken(app, "AppSidebarColor", "#18181b");
                    SetColorToken(app, "AppSurfaceColor", "#27272a");
                    SetColorToken(app, "AppSurfaceHoverColor", "#323238");
                    SetColorToken(app, "AppBorderColor", "#3f3f46");
                    SetColorToken(app, "AppTextPrimary", "#f4f4f5");
                    SetColorToken(app, "AppTextSecondary", "#a1a1aa");
                    SetColorToken(app, "AppTextMuted", "#71717a");
                    SetColorToken(app, "AppAccentColor", "#38bdf8");
                    SetColorToken(app, "AppSuccessColor", "#22c55e");
                    SetColorToken(app, "AppWarningColor", "#f59e0b");
                    SetColorToken(app, "AppDangerColor", "#ef4444");
                    break;

                case AppTheme.HighContrastDark:
                    // High contrast uses the same dark variant as Dark and differs only in the
                    // token values.
                    app.RequestedThemeVariant = ThemeVariant.Dark;
                    SetColorToken(app, "AppBgColor", "#000000");
                    SetColorToken(app, "AppSidebarColor", "#09090b");
                    SetColorToken(app, "AppSurfaceColor", "#18181b");
                    SetColorToken(app, "AppSurfaceHoverColor", "#27272a");
                    SetColorToken(app, "AppBorderColor", "#64748b"); // Bold colored border
                    SetColorToken(app, "AppTextPrimary", "#ffffff");
                    SetColorToken(app, "AppTextSecondary", "#e2e8f0");
                    SetColorToken(app, "AppTextMuted", "#94a3b8");
                    SetColorToken(app, "AppAccentColor", "#00f0ff");  // High-vis Cyan
                    SetColorToken(app, "AppSuccessColor", "#00ff66");
                    SetColorToken(app, "AppWarningColor", "#ffff00");
                    SetColorToken(app, "AppDangerColor", "#ff3333");
                    break;

                case AppTheme.CleanLight:
                    app.RequestedThemeVariant = ThemeVariant.Light;
                    SetColorToken(app, "AppBgColor", "#f8fafc");
                    SetColorToken(app, "AppSidebarColor", "#ffffff");
                    SetColorToken(app, "AppSurfaceColor", "#f1f5f9");
                    SetColorToken(app, "AppSurfaceHoverColor", "#e2e8f0");
                    SetColorToken(app, "AppBorderColor", "#cbd5e1");
                    SetColorToken(app, "AppTextPrimary", "#0f172a");
                    SetColorToken(app, "AppTextSecondary", "#475569");
                    SetColorToken(app, "AppTextMuted", "#64748b");
                    SetColorToken(app, "AppAccentColor", "#0284c7");
                    SetColorToken(app, "AppSuccessColor", "#16a34a");
                    SetColorToken(app, "AppWarningColor", "#d97706");
                    SetColorToken(app, "AppDangerColor", "#dc2626");
                    break;
            }

            // Raised after all resources are written, so handlers see the new colours.
            ThemeChanged?.Invoke(theme);
        }

        private static void SetColorToken(Application app, string key, string hexColor)
        {
            // Color.Parse throws on text it cannot read; every call here passes a literal value.
            var color = Color.Parse(hexColor);
            app.Resources[key] = color;
            // Every colour is also published as a brush: a key ending in "Color" swaps that
            // suffix, e.g. "AppBgColor" gives "AppBgBrush"; others append it, e.g.
            // "AppTextPrimary" gives "AppTextPrimaryBrush". The views take the brushes as
            // StaticResource, so the brush they hold is recoloured and the open windows restyle.
            string brushKey = key.EndsWith("Color") ? key.Substring(0, key.Length - 5) + "Brush" : key + "Brush";
            // A resource under the brush key that is not a SolidColorBrush is replaced by a new
            // brush rather than recoloured.
            if (app.Resources.TryGetValue(brushKey, out var held) && held is SolidColorBrush brush) brush.Color = color;
            else app.Resources[brushKey] = new SolidColorBrush(color);
        }
    }
}
