using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;

namespace Playthru
{
    // ------------------------------------------------------------------
    //  ShaderFilter
    //  A compiled HLSL pixel shader, shipped as .bin and wrapped in a Win2D PixelShaderEffect.
    //  Its constants are written only when they change.
    // ------------------------------------------------------------------
    internal sealed class ShaderFilter : IDisposable
    {
        private readonly PixelShaderEffect _effect;
        private readonly string _name;

        private ShaderFilter(string name, PixelShaderEffect effect)
        {
            _name = name;
            _effect = effect;
        }

        public string Name => _name;

        // The app runs from various directories, so resolve the shader bytes from the startup
        // directory and a few parents rather than one hard-coded relative path.
        private static IEnumerable<string> CandidatePaths(string fileName)
        {
            // Tried in order; the first existing file wins, so the Shaders folder beside the
            // executable takes precedence.
            string baseDir = AppContext.BaseDirectory;
            yield return Path.Combine(baseDir, "Shaders", fileName);
            yield return Path.Combine(baseDir, fileName);
            var dir = new DirectoryInfo(baseDir);
            // Covers the start directory and up to three parents, stopping early at the root.
            for (int i = 0; i < 4 && dir != null; i++)
            {
                yield return Path.Combine(dir.FullName, "Shaders", fileName);
                dir = dir.Parent;
            }
        }

        // Where an asset file (a compiled shader or its lookup table) resolves to, or null.
        internal static string? FindShaderFile(string fileName)
        {
            foreach (string path in CandidatePaths(fileName))
            {
                // An unreadable path is skipped rather than ending the search.
                try { if (File.Exists(path)) { return path; } }
                catch { }
            }
            return null;
        }

        // The bytes of a compiled shader, for callers that wrap it themselves.
        internal static bool TryLoadBytes(string fileName, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            foreach (string path in CandidatePaths(fileName))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        bytes = File.ReadAllBytes(path);
                        // The first existing file decides; an empty file fails here without trying
                        // further paths.
                        return bytes.Length > 0;
                    }
                }
                catch { }
            }
            return false;
        }

        // The constants each shader is expected to expose.
        private static string[] ExpectedConstants(string name) => name switch
        {
            "Denoise" => new[] { "sigma", "strength" },
            "EdgeAA" => new[] { "edgeThreshold", "strength" },
            "ColorGrade" => new[] { "shadows", "midtones", "highlights", "colorScale", "saturation" },
            _ => Array.Empty<string>()
        };

        /// <summary>
        /// Only these two ColorGrade constants are Vector3; every other constant is written as a
        /// float.
        /// </summary>
        private static bool IsVectorConstant(string name, string constant) =>
            name == "ColorGrade" && (constant == "colorScale" || constant == "saturation");

        // The reset value of a constant: Vector3.One for ColorGrade's vectors, 1 for a scalar
        // saturation and 0 for everything else.
        private static object NeutralFor(string name, string constant, object existing) =>
            IsVectorConstant(name, constant)
                ? (object)Vector3.One
                : constant == "saturation"
                    ? 1f
                    : 0f;

        /// <summary>
        /// Never assigned, so it stays null; a null entry never equals a float and forces the first
        /// write.
        /// </summary>
        private static readonly float? Unset;

        public static ShaderFilter? TryCreate(CanvasDevice device, string name, out string failure)
        {
            failure = string.Empty;
            // Each shader is looked up as its name plus .bin, so the name must match the file.
            if (!TryLoadBytes(name + ".bin", out byte[] bytecode))
            {
                failure = name + ".bin not found";
                return null;
            }

            PixelShaderEffect? effect = null;
            try
            {
                effect = new PixelShaderEffect(bytecode)
                {
                    // The shader samples its source around its own position, at most one texel away.
                    Source1Interpolation = CanvasImageInterpolation.Linear,
                    Source1BorderMode = EffectBorderMode.Hard,
                    Source1Mapping = SamplerCoordinateMapping.Offset,
                    MaxSamplerOffset = 1
                };

                // The effect is disposed on every failure return, as no ShaderFilter owns it yet.
                if (!effect.IsSupported(device))
                {
                    effect.Dispose();
                    failure = name + " is not supported by this device";
                    return null;
                }

                // Every expected constant must exist; each starts at its reset value.
                foreach (string constant in ExpectedConstants(name))
                {
                    // A shader missing an expected constant is refused rather than run with that
                    // constant unset.
                    if (!effect.Properties.TryGetValue(constant, out object? existing))
                    {
                        effect.Dispose();
                        failure = name + " does not expose a \"" + constant + "\" constant";
                        return null;
                    }
                    effect.Properties[constant] = NeutralFor(name, constant, existing);
                }

                return new ShaderFilter(name, effect);
            }
            catch (Exception exception)
            {
                effect?.Dispose();
                failure = name + ": " + exception.Message;
                return null;
            }
        }

        // names[i] is the name of the pixel shader constant to write values[i].  names and values
        // are caller-owned reusable buffers and may hold more entries than count.
        public ICanvasImage Apply(ICanvasImage? source, string[] names, float[] values, int count)
        {
            // A null source keeps the previous one; Source1 is set only when the image instance
            // changes.
            if (source is not null && !object.ReferenceEquals(_source, source))
            {
                _source = source;
                _effect.Source1 = source;
            }
            // Only the first count entries are read; both arrays must hold at least count items.
            for (int i = 0; i < count; i++)
            {
                Set(names[i], values[i]);
            }
            return _effect;
        }

        // The last value written to each scalar constant; Unset forces the first write.
        private readonly Dictionary<string, float?> _applied = new Dictionary<string, float?>
        {
            ["sigma"] = Unset, ["strength"] = Unset, ["edgeThreshold"] = Unset
        };
        private readonly Dictionary<string, Vector3> _appliedVectors = new Dictionary<string, Vector3>();
        private ICanvasImage? _source;

        // Writes a Vector3 constant only when it changed, for the same reason Set does.
        public void SetVector(string name, Vector3 value)
        {
            // A name seen for the first time is always written.
            if (_appliedVectors.TryGetValue(name, out Vector3 existing) && existing == value) { return; }
            _appliedVectors[name] = value;
            // A write the effect rejects is dropped, but the cache already records it, so the same
            // value is not retried.
            try { _effect.Properties[name] = value; } catch (Exception) { }
        }

        private void Set(string name, float value)
        {
            // A name not in the dictionary is written and added, so any float constant works.
            if (_applied.TryGetValue(name, out float? existing) && existing == value) { return; }
            _applied[name] = value;
            try
            {
                _effect.Properties[name] = value;
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            try { _effect.Dispose(); } catch { }
            // _appliedVectors is not cleared here.
            _applied.Clear();
            _source = null;
        }
    }

    // ------------------------------------------------------------------
    //  ShaderFilters
    //  How settings are turned into constants for the Denoise, EdgeAA and ColorGrade passes.
    // ------------------------------------------------------------------
    internal static class ShaderFilters
    {
        // Denoise constants from a 0..100 slider.  sigma runs 0.0025..0.05 on a pow 1.6 curve;
        // strength starts at 0.35 and reaches 1 at about 38% of the slider.
        public static (float sigma, float strength) DenoiseConstants(double slider)
        {
            // Example: slider 50 gives t 0.5, sigma about 0.018 and strength 1, since 0.5 × 2.6 is
            // capped at 1.
            double t = Math.Clamp(slider, 0, 100) / 100;
            float sigma = (float)(0.0025 + Math.Pow(t, 1.6) * (0.05 - 0.0025));
            // Full strength from t of 1/2.6, about 0.385; at slider 0 strength is 0.35, not 0.
            float strength = (float)Math.Clamp(0.35 + Math.Min(t * 2.6, 1) * 0.65, 0, 1);
            return (sigma, strength);
        }

        // edgeThreshold / strength.  Fixed values; there is no slider.
        public static (float edgeThreshold, float strength) EdgeAaConstants() => (0.045f, 0.7f);

        // ----- Colour grading -----
        // Every control runs -100..100.  Temperature and tint scale the red, green and blue
        // channels, the per-channel controls add up to ±25% each, and saturation is written as
        // 1 + saturation in the x of its vector.
        public static (float shadows, float midtones, float highlights, Vector3 colorScale, Vector3 saturation) ColorGradeValues(AppSettings settings)
        {
            double shadows = Math.Clamp(settings.GradeShadows, -100d, 100d) / 100d;
            double midtones = Math.Clamp(settings.GradeMidtones, -100d, 100d) / 100d;
            double highlights = Math.Clamp(settings.GradeHighlights, -100d, 100d) / 100d;
            double temperature = Math.Clamp(settings.GradeTemperature, -100d, 100d) / 100d;
            double tint = Math.Clamp(settings.GradeTint, -100d, 100d) / 100d;
            double saturation = Math.Clamp(settings.GradeSaturation, -100d, 100d) / 100d;

            // Example: temperature 100 alone gives red 1.12, green 1, blue 0.88.
            double red = 1d + temperature * 0.12d + tint * 0.03d;
            double green = 1d - tint * 0.06d;
            double blue = 1d - temperature * 0.12d + tint * 0.03d;

            // Multiplies on top of temperature and tint; example: red 100 with temperature 100
            // gives 1.12 × 1.25 = 1.4.
            red *= 1d + Math.Clamp(settings.GradeRed, -100d, 100d) / 100d * 0.25d;
            green *= 1d + Math.Clamp(settings.GradeGreen, -100d, 100d) / 100d * 0.25d;
            blue *= 1d + Math.Clamp(settings.GradeBlue, -100d, 100d) / 100d * 0.25d;

            return ((float)shadows, (float)midtones, (float)highlights,
                new Vector3((float)red, (float)green, (float)blue), new Vector3((float)(1d + saturation), 0, 0));
        }

        // Colour grading runs only when some control is off its reset value.
        public static bool ColorGradeActive(AppSettings settings) =>
            settings.GradeShadows != 0 || settings.GradeMidtones != 0 || settings.GradeHighlights != 0
            || settings.GradeTemperature != 0 || settings.GradeTint != 0 || settings.GradeSaturation != 0
            || settings.GradeRed != 0 || settings.GradeGreen != 0 || settings.GradeBlue != 0;
    }
}
