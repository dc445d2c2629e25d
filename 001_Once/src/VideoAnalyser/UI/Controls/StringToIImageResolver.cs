/*
 * Turns a string key into an image for the UI. An empty key gives a red placeholder icon. A key
 * containing "|" names a vector icon, optionally followed by a colour. Any other key is loaded as
 * a bitmap asset. GetIcon builds vector icons from the path markup stored in IconDictionary, and
 * the public helpers query that same dictionary.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Once.VideoAnalyser.UI.Controls
{
    public static partial class StringToIImageResolver
    {
        /// <summary>
        /// Maps icon names to path markup strings, which GetIcon parses into geometry.
        /// </summary>
        private static readonly Dictionary<string, string> IconDictionary;

        public static IImage Resolve(string key)
        {
            // Used only when a "|" key has no colour part.
            var colorKey = "BelroZo-White";
            if (key == null || key == string.Empty)
            {
                return GetIcon("NullOrEmptyIcon", "#FF0000");
            }

            // For example, "PlayIcon|#00FF00" draws PlayIcon in green, and "PlayIcon|Accent"
            // colours it with the application resource Accent.
            if (key.Contains('|'))
            {
                var resource = key.Split("|")[0];

                if (key.Split("|").Length > 1)
                {
                    colorKey = key.Split("|")[1];
                }

                return GetIcon(resource,colorKey);
            }


            try
            {
                Uri uri;
                if (key.StartsWith("avares://"))
                {
                    uri = new Uri(key);
                }
                else
                {
                    // A relative key such as "/Assets/logo.png" is prefixed with the entry
                    // assembly name to form an avares URI.
                    var assembly = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;

                    uri = new Uri($"avares://{assembly}{key}");
                }

                var asset = AssetLoader.Open(uri);

                return new Bitmap(asset);
            }
            catch
            {
                // Covers a bad URI, a missing asset and an undecodable bitmap alike.
                return GetIcon("QuestionmarkIcon", "#FF0000");
            }
        }
        private static DrawingImage? GetIcon(
            string iconKey,
            string colorKey,
            double transitionDurationInMs = 250)
        {

            if (string.IsNullOrEmpty(iconKey) ||
                !IconDictionary.TryGetValue(iconKey, out var path) ||
                string.IsNullOrEmpty(path))
            {
                // Resolve can therefore return null for an unknown icon name.
                return null;
            }

            string iconPath = path;
            SolidColorBrush brush;

            if (colorKey.StartsWith('#'))
            {
                brush = new SolidColorBrush(Color.Parse(colorKey), 1.0);
            }
            else
            {
                // A non-'#' colour key is looked up as an application resource; a missing key or
                // app, or a resource that is not a solid colour brush, gives the red question-mark
                // icon instead.
                if (Application.Current?.FindResource(colorKey ?? "BelroZo-White") is not ISolidColorBrush resourceBrush)
                {
                    // Passing a '#' colour here stops the recursion after one step, even if
                    // QuestionmarkIcon itself is missing.
                    return GetIcon("QuestionmarkIcon", "#FF0000");
                }
                // The resource colour is copied into a new brush with a transition, so later Color
                // changes animate with cubic easing (250 ms by default); hex colours get no
                // transition.
                brush = new SolidColorBrush(
                    resourceBrush.Color,
                    resourceBrush.Opacity
                )
                {
                    Transitions = new Transitions
                    {
                        new ColorTransition
                        {
                            Duration = TimeSpan.FromMilliseconds(transitionDurationInMs),
                            Easing = new CubicEaseInOut(),
                            Property = SolidColorBrush.ColorProperty
                        }
                    }
                };
            }

            var drawing = new GeometryDrawing()
            {
                Brush = brush,
                Geometry = StreamGeometry.Parse(iconPath)
            };

            return new DrawingImage() { Drawing = drawing };
        }

        public static string GetIconDrawingPath(string icon)
        {
            if (IconDictionary.TryGetValue(icon, out var path))
            {
                return path;
            }

            // Throws if QuestionmarkIcon itself is absent.
            return IconDictionary["QuestionmarkIcon"];
        }


        public static bool IsIconAvailable(string iconKey) =>
            IconDictionary.ContainsKey(iconKey);

        public static IEnumerable<string> GetAllAvailableIcons() =>
            IconDictionary.Keys;
    }

}
