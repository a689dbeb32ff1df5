using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlviZa.Services;

namespace AlviZa.Theme
{
    /// <summary>
    /// Owns the palette choice (Dark / Light), accent, skin and connect layout,
    /// and pushes them into the application resource dictionary as runtime
    /// brushes/colors. Swapping the dictionary values re-skins every screen
    /// that references those keys.
    /// </summary>
    public sealed class ThemeManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Single shared instance. The constructor only loads settings and never calls Apply, so
        /// the resource keys stay unset until Apply runs once at startup.
        /// </summary>
        public static ThemeManager Current { get; } = new();

        private bool _isLight;
        private ZenletecSkin _skin;
        private ConnectLayout _connectLayout;
        private string _accentKey = AccentPalettes.Indigo.Key;

        private ThemeManager()
        {
            var initial = SettingsStore.Load();
            _isLight = initial.IsLight;
            // The stored key goes through ByKey, so _accentKey holds the key ByKey resolves to
            // rather than the raw saved string.
            _accentKey = AccentPalettes.ByKey(initial.AccentKey).Key;
            _skin = ParseSkin(initial.Skin);
            _connectLayout = ParseLayout(initial.ConnectLayout);
        }

        /// <summary>
        /// Parsing ignores case. A null or unrecognised saved string falls back to Standard.
        /// </summary>
        private static ZenletecSkin ParseSkin(string s) =>
            Enum.TryParse<ZenletecSkin>(s, true, out var v) ? v : ZenletecSkin.Standard;

        private static ConnectLayout ParseLayout(string s) =>
            Enum.TryParse<ConnectLayout>(s, true, out var v) ? v : ConnectLayout.Standard;

        /// <summary>Light vs Dark palette. Applies immediately.</summary>
        public bool IsLight
        {
            get => _isLight;
            set
            {
                // The equality guard skips saving, rebuilding every brush and raising events when
                // the value is unchanged.
                if (_isLight == value) return;
                // Order matters here. The value is saved, then the dictionary is rebuilt, and only
                // then are listeners told, so a handler that reads a resource sees the new
                // brushes.
                _isLight = value;
                Persist();
                Apply();
                Raise(nameof(IsLight));
                // Palette is raised for every skin, even though IsLight only affects it under the
                // Standard skin.
                Raise(nameof(Palette));
            }
        }

        /// <summary>Selected accent preset key (see <see cref="AccentPalettes"/>).</summary>
        public string AccentKey
        {
            get => _accentKey;
            set
            {
                // The incoming key is normalised through ByKey before the comparison, so any two
                // inputs that resolve to the same preset count as no change.
                var key = AccentPalettes.ByKey(value).Key;
                if (_accentKey == key) return;
                _accentKey = key;
                Persist();
                Apply();
                Raise(nameof(AccentKey));
                Raise(nameof(Accent));
            }
        }

        /// <summary>The current accent preset (mode-adaptive colours).</summary>
        public AccentPalette Accent => AccentPalettes.ByKey(_accentKey);

        /// <summary>Selected visual skin. Applies immediately.</summary>
        public ZenletecSkin Skin
        {
            get => _skin;
            set
            {
                if (_skin == value) return;
                _skin = value;
                Persist();
                Apply();
                Raise(nameof(Skin));
                Raise(nameof(Palette));
            }
        }

        /// <summary>Connect-screen layout.</summary>
        public ConnectLayout ConnectLayout
        {
            get => _connectLayout;
            set
            {
                // No Apply here, because no brush in Apply depends on the connect layout.
                if (_connectLayout == value) return;
                _connectLayout = value;
                Persist();
                Raise(nameof(ConnectLayout));
            }
        }

        /// <summary>Active palette — the skin's family base, Light/Dark only for Standard.</summary>
        public ZenletecPalette Palette => _skin switch
        {
            ZenletecSkin.Glass => ZenletecPalette.Glass,
            ZenletecSkin.Onyx => ZenletecPalette.Onyx,
            _ => _isLight ? ZenletecPalette.Light : ZenletecPalette.Dark,
        };

        /// <summary>
        /// Pushes every brush the UI binds against into Application.Resources
        /// (Brush.Background, Brush.OnSurfaceMuted, Brush.AccentBase, …), so
        /// only the values behind the keys change.
        /// </summary>
        public void Apply()
        {
            // This needs a running Application and touches its resources, so Apply belongs on the
            // thread that owns them.
            var res = Application.Current.Resources;

            // Each key gets a new frozen brush instead of a changed existing one, so consumers
            // that look the key up dynamically pick up the replacement.
            void Brush(string key, Color c) =>
                res[key] = Freeze(new SolidColorBrush(c));

            var p = Palette;
            var accent = Accent;
            // On Light the deep accent is used so it stays legible on white;
            // on Dark it keeps the base tint. Glow follows it.
            var accentBase = p.IsLight ? accent.Deep : accent.Base;

            Brush("Brush.Background", p.Background);
            Brush("Brush.Surface", p.Surface);
            Brush("Brush.SurfaceVariant", p.SurfaceVariant);
            Brush("Brush.OnBackground", p.OnBackground);
            Brush("Brush.OnSurfaceMuted", p.OnSurfaceMuted);
            Brush("Brush.Divider", p.Divider);
            Brush("Brush.Panel", p.PanelBackground);
            Brush("Brush.PanelBorder", p.PanelBorder);
            Brush("Brush.ConnectButtonBg", p.ConnectButtonBg);
            Brush("Brush.ScrimSurface", p.ScrimSurface);
            Brush("Brush.AccentBase", accentBase);
            Brush("Brush.AccentDim", accent.Dim);
            // AccentGlow is the same colour as AccentBase.
            Brush("Brush.AccentGlow", accentBase);
            Brush("Brush.OnAccent", p.OnAccent);
            Brush("Brush.Error", ZenletecPalette.ErrorRed);

            // Derived washes for glows/tints (derived from the selected accent so
            // they follow it).
            Brush("Brush.AccentSoft", Hex.WithAlpha(accentBase, p.IsLight ? 0.45 : 0.4));
            Brush("Brush.CardWash", Hex.WithAlpha(accentBase, 0.07));
            Brush("Brush.CardWashStrong", Hex.WithAlpha(accentBase, 0.12));
            Brush("Brush.SavingsWash", Hex.WithAlpha(accentBase, 0.10));
            // Raw colours kept in the dictionary as well.
            res["Color.AccentBase"] = accentBase;
            res["Color.AccentDim"] = accent.Dim;
            res["Color.AccentGlow"] = accentBase;
            res["Color.Background"] = p.Background;
            res["Color.Surface"] = p.Surface;

            // Dark carries a quiet vertical gradient; Light stays flat. In Dark the
            // panel hairline shares the same gradient as Brush.Hairline.
            bool dark = !p.IsLight;
            // Dark versus light follows the active palette's IsLight, not _isLight, so Glass and
            // Onyx decide this through their own palette.
            res["Brush.Hairline"] = dark
                ? Freeze(VGrad(Premium.HairlineTop, Premium.HairlineBottom))
                : Freeze(new SolidColorBrush(p.PanelBorder));
            // In Dark this is the same frozen instance as Brush.Hairline. Sharing it is possible
            // because it cannot be modified.
            res["Brush.PanelHairline"] = dark
                ? res["Brush.Hairline"]
                : Freeze(new SolidColorBrush(p.PanelBorder));
            res["Brush.CardFill"] = dark
                ? Freeze(VGrad(Premium.SurfaceTop, p.Surface))
                : Freeze(new SolidColorBrush(p.Surface));

            // Atmospheric backdrop — lit from above in Dark, a flat page colour in Light.
            res["Brush.Atmosphere"] = dark
                ? Freeze(new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Premium.AtmosphereTop, 0.0),
                        new GradientStop(p.Background, 0.42),
                        new GradientStop(p.Background, 1.0),
                    },
                })
                : Freeze(new SolidColorBrush(p.Background));

            // The Connect bloom hugs the ring instead of stretching down the page.
            res["Brush.ConnectBody"] = dark
                ? Freeze(new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5),
                    RadiusX = 0.5, RadiusY = 0.5,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Premium.ConnectBodyCenter, 0.0),
                        new GradientStop(p.ConnectButtonBg, 1.0),
                    },
                })
                : Freeze(new SolidColorBrush(p.ConnectButtonBg));

            // Connect-ring glow, fed by the live accent (transparent in Light).
            res["Brush.Halo1"] = Freeze(new SolidColorBrush(dark ? Hex.WithAlpha(accentBase, 0.05) : Colors.Transparent));
            // Halo alpha rises ring by ring, 0.05 then 0.10 then 0.18, as a fraction of full
            // opacity.
            res["Brush.Halo2"] = Freeze(new SolidColorBrush(dark ? Hex.WithAlpha(accentBase, 0.10) : Colors.Transparent));
            res["Brush.Halo3"] = Freeze(new SolidColorBrush(dark ? Hex.WithAlpha(accentBase, 0.18) : Colors.Transparent));
            res["Brush.HaloBloom"] = dark
                ? Freeze(new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5),
                    RadiusX = 0.5, RadiusY = 0.5,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Hex.WithAlpha(accentBase, 0.16), 0.0),
                        new GradientStop(Colors.Transparent, 1.0),
                    },
                })
                : Freeze(new SolidColorBrush(Colors.Transparent));

            // Comet gradient: the bright end is lifted toward white in dark mode
            // and nudged toward black in light mode.
            var accentBright = dark
                ? MixToward(accentBase, Colors.White, 0.35)
                : MixToward(accentBase, Colors.Black, 0.30);
            // The stops run transparent at 0, then 55% accent at 0.35, full accent at 0.78 and the
            // lifted or darkened tint at 1.0.
            res["Brush.Comet"] = Freeze(new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),          // horizontal = the comet sweeps L→R
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Colors.Transparent, 0.0),
                    new GradientStop(Hex.WithAlpha(accentBase, 0.55), 0.35),
                    new GradientStop(accentBase, 0.78),
                    new GradientStop(accentBright, 1.0),
                },
            });
            res["Color.Shadow"] = Premium.Shadow;

            // The raster Zenletec mark as the theme-matched logo.
            var logoAsset = p.IsLight ? "zenletec_mark_light.png" : "zenletec_mark_dark.png";
            // A pack URI resolves only if the PNG is built into the assembly under Assets.
            var logoSource = Freeze(new BitmapImage(new Uri($"pack://application:,,,/Assets/{logoAsset}")));
            res["Image.LogoMark"] = logoSource;
            res["Brush.Logo"] = Freeze(new ImageBrush(logoSource) { Stretch = Stretch.Uniform });

            // Hero wash: a vertical gradient of the current accent.
            res["Brush.HeroWash"] = Freeze(new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Hex.WithAlpha(accentBase, p.IsLight ? 0.08 : 0.14), 0.0),
                    new GradientStop(Hex.WithAlpha(accentBase, 0.0), 0.55),
                },
            });

            // Glass and Onyx skins replace the backdrop with their own.
            if (_skin == ZenletecSkin.Glass)
            {
                // Accent aurora over a near-black, with the accent mixed toward
                // white for the ice colour.
                var glassDeep = MixToward(Hex.ToColor("#070710"), accent.Dim, 0.32);
                var glassIce = MixToward(accentBase, Hex.ToColor("#EAF4FF"), 0.58);
                // This overwrites the default Atmosphere set earlier in Apply. It must stay after
                // that assignment or the skin backdrop would be replaced again.
                res["Brush.Atmosphere"] = Freeze(new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.34), Center = new Point(0.5, 0.34), RadiusX = .95, RadiusY = .95,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(MixToward(glassDeep, accentBase, 0.42), 0.0),
                        new GradientStop(MixToward(glassDeep, accentBase, 0.14), 0.45),
                        new GradientStop(glassDeep, 1.0),
                    },
                });
                res["Color.GlassIce"] = glassIce;
            }
            else if (_skin == ZenletecSkin.Onyx)
            {
                // Pure black with a whisper of lift in the top-left corner.
                res["Brush.Atmosphere"] = Freeze(new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Hex.ToColor("#0A0A0C"), 0.0),
                        new GradientStop(Hex.ToColor("#000000"), 0.55),
                        new GradientStop(Hex.ToColor("#000000"), 1.0),
                    },
                });
            }
        }

        /// <summary>Vertical (top→bottom) gradient between two colors.</summary>
        private static LinearGradientBrush VGrad(Color top, Color bottom) => new()
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(top, 0.0),
                new GradientStop(bottom, 1.0),
            },
        };

        /// <summary>Linear per-channel blend a→b by t.</summary>
        private static Color MixToward(Color a, Color b, double t)
        {
            // Each channel is a + (b - a) * t, rounded. For example, 100 toward 255 at t = 0.35
            // gives 154.25, which rounds to 154. t = 0 returns a and t = 1 returns b. A t outside
            // 0..1 can push the sum past the byte range before the cast.
            byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
            // Alpha is always 255, so any transparency on either input is dropped.
            return Color.FromArgb(255, L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
        }

        private static T Freeze<T>(T f) where T : Freezable
        {
            // Freezing makes the object read-only and usable from other threads. When CanFreeze is
            // false, the object comes back unfrozen and still mutable.
            if (f.CanFreeze) f.Freeze();
            return f;
        }

        /// <summary>
        /// Each save writes a full snapshot of all four settings, not just the one that changed.
        /// </summary>
        private void Persist() => SettingsStore.Save(new AppSettings
        {
            IsLight = _isLight,
            AccentKey = _accentKey,
            Skin = _skin.ToString(),
            ConnectLayout = _connectLayout.ToString(),
        });

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Handlers run synchronously on whichever thread set the property.
        /// </summary>
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
