using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Lighting;
using Environment = System.Environment;

namespace Peldelix.Textures;

/// <summary>
/// Texture-upscaling configuration, resolved once.
///
/// Precedence, lowest to highest: built-in defaults, the config file,
/// then environment variables (PELDELIX_*).
/// </summary>
public static class Engine_TexSettings
{
    /// <summary>
    /// Every field below is read and written only under Gate; getters run Load first.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _loaded;
    /// <summary>
    /// These initial values apply only before the first Load, which reassigns every field.
    /// </summary>
    private static bool _cacheEnabled = true;
    private static int _workers = 1;
    private static long _budgetMegabytes = 4096;
    private static bool _upscaleEnabled;
    private static bool _ormEnabled;
    private static float _ormAoStrength = 0.5f;
    private static float _ormMetallicStrength = 1f;
    private static bool _ormHeight = true;
    private static string _upscaleWhen = "boot";
    /// <summary>
    /// The config key of the master materials switch.
    /// </summary>
    public const string ModernizedKey = "materials_modernized";
    private static bool _modernized = true;
    private static bool _pubGameReleaseOnClose;

    private static float _pubGameRasterScale = 1f;
    private static bool _pubGameVectorShapes = true;
    private static int _workersAuto;
    private static long _budgetAuto;
    private static bool _workersFromFile;
    private static bool _budgetFromFile;
    private static string _model = "resample";
    private static string _weights = "realesr-general-x4v3";
    private static string _source = "defaults";

    /// <summary>Whether materials processing runs at all this session.</summary>
    public static bool Modernized
    {
        get
        {
            // Called outside the lock; Load takes Gate itself.
            Load();
            lock (Gate)
            {
                return _modernized;
            }
        }
    }

    /// <summary>
    /// Whether textures are upscaled. When the config file does not say, this
    /// follows the master switch; it is always off when the upscaling time
    /// is "off".
    /// </summary>
    public static bool UpscaleEnabled
    {
        get
        {
            Load();
            lock (Gate)
            {
                // Mode "off" forces this false whatever the stored flag says.
                return _upscaleEnabled && _upscaleWhen != "off";
            }
        }
    }

    /// <summary>When to upscale: "boot", "play" or "off"; any other value
    /// reads as "boot".</summary>
    public static string UpscaleWhen
    {
        get
        {
            Load();
            lock (Gate)
            {
                var mode = _upscaleWhen;
                // Only UpscaleEnabled compares against "off"; every other spelling is reported as
                // "boot".
                return mode == "off" || mode == "play" ? mode : "boot";
            }
        }
    }

    /// <summary>Whether upscaled results are cached.</summary>
    public static bool CacheEnabled
    {
        get
        {
            Load();
            lock (Gate)
            {
                return _cacheEnabled;
            }
        }
    }
    public static int Workers
    {
        get { Load(); lock (Gate) return _workers; }
    }

    public static long BudgetMegabytes
    {
        get { Load(); lock (Gate) return _budgetMegabytes; }
    }

    /// <summary>Whether ORM maps are used; always off under the classic
    /// lighting model.</summary>
    public static bool OrmEnabled
    {
        get { Load(); lock (Gate) return _ormEnabled; }
    }

    /// <summary>
    /// Strength of the ambient-occlusion channel, 0 to 4.
    /// </summary>
    public static float OrmAoStrength
    {
        get { Load(); lock (Gate) return _ormAoStrength; }
    }

    /// <summary>
    /// Strength of the metallic channel.
    /// </summary>
    public static float OrmMetallicStrength
    {
        get { Load(); lock (Gate) return _ormMetallicStrength; }
    }

    /// <summary>Whether the ORM height data is enabled.</summary>
    public static bool OrmHeight
    {
        get { Load(); lock (Gate) return _ormHeight; }
    }

    public static bool PubGameReleaseOnClose
    {
        get { Load(); lock (Gate) return _pubGameReleaseOnClose; }
    }

    /// <summary>Whether PubGame shapes are drawn as vectors rather than rasterized.</summary>
    public static bool PubGameVectorShapes
    {
        get { Load(); lock (Gate) return _pubGameVectorShapes; }
    }

    /// <summary>PubGame raster scale, used when vector shapes are off.</summary>
    public static float PubGameRasterScale
    {
        get { Load(); lock (Gate) return _pubGameRasterScale; }
    }


    public static string Model
    {
        get { Load(); lock (Gate) return _model; }
    }

    /// <summary>Weights stem for the neural upscaler.</summary>
    public static string Weights
    {
        get { Load(); lock (Gate) return _weights; }
    }

    /// <summary>Where the loaded values came from, for the startup line.</summary>
    public static string Source
    {
        get { Load(); lock (Gate) return _source; }
    }

    /// <summary>
    /// Persists "upscaling on or off" to the config file.
    /// </summary>
    public static void PersistUpscaleEnabled(bool enabled)
    {
        // The in-memory flag changes at once; after Invalidate, the file and PELDELIX_TEX_UPSCALE
        // decide again.
        lock (Gate)
        {
            _upscaleEnabled = enabled;
        }

        var path = Engine_PeldelixConfig.ResolvePath();
        // An empty path means no config file was found, so nothing is written.
        if (path.Length == 0)
        {
            GD.PushWarning($"[tex] no {Engine_Title.Active.ConfigFileName} to write the upscaling setting to");
            return;
        }

        // Read, modify, write keeps every other key in the file.
        var values = RuntimeConfig.ReadValues(path);
        values["texture_upscaling_enabled"] = enabled ? "true" : "false";
        if (!RuntimeConfig.WriteValues(path, values, out var error))
        {
            GD.PushWarning($"[tex] could not save {path}: {error}");
        }
    }

    /// <summary>Drops the configuration so the next read sees edits.</summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            // The next getter reloads from the file and environment; until then the old values
            // remain.
            _loaded = false;
        }
    }

    private static void Load()
    {
        lock (Gate)
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            IReadOnlyDictionary<string, string> file;

            file = Engine_PeldelixConfig.Read(out var path);
            _source = path.Length == 0 ? "defaults (no " + Engine_Title.Active.ConfigFileName + " found)" : path;

            _modernized = Engine_PeldelixConfig.Bool(file, ModernizedKey, true);
            // When the key is absent, this follows the master switch.
            _upscaleEnabled = Engine_PeldelixConfig.Bool(file, "texture_upscaling_enabled", _modernized);
            _cacheEnabled = Engine_PeldelixConfig.Bool(file, "texture_cache_enabled", true);
            _model = Engine_PeldelixConfig.String(file, "texture_upscaling_model", "resample");
            _ormEnabled = Engine_PeldelixConfig.Bool(file, "texture_orm_enabled", _modernized);
            // Only the file stage is forced off here. PELDELIX_MATERIALS_MODERNIZED (with the key
            // absent) and PELDELIX_TEX_ORM are applied later and can set it again.
            if (Engine_LightingFrame.IsClassic(Engine_PeldelixConfig.String(file, "lighting_model", "modern")))
            {
                // The classic renderer does not use ORM.
                _ormEnabled = false;
            }
            _weights = Engine_PeldelixConfig.String(file, "texture_upscaling_weights", "realesr-general-x4v3");
            // Percent to fraction: 50 gives 0.5. The final clamp to 0..4 allows up to 400 percent.
            _ormAoStrength = Engine_PeldelixConfig.Int(file, "texture_orm_ao_strength_percent", 50) / 100f;
            _ormMetallicStrength = Engine_PeldelixConfig.Int(file, "texture_orm_metallic_strength_percent", 100) / 100f;
            _ormHeight = Engine_PeldelixConfig.Bool(file, "texture_orm_height_enabled", true);
            // Normalized so that a quoted, padded or upper-case value still matches, e.g.
            // "\"Play\"" reads as "play".
            _upscaleWhen = Engine_PeldelixConfig.String(file, "texture_upscaling_when", "boot").Trim().Trim('"').ToLowerInvariant();
            _pubGameRasterScale = Engine_PeldelixConfig.Int(file, "pubgame_raster_scale_percent", 100) / 100f;
            _pubGameVectorShapes = Engine_PeldelixConfig.Bool(file, "pubgame_vector_shapes", true);
            _pubGameReleaseOnClose = Engine_PeldelixConfig.Bool(file, "pubgame_release_on_close",
                !Engine_AppRoot.IsTestHost && Engine_Platform.IsAndroid);

            // Zero or less means "pick automatically", which is resolved after the environment
            // overrides.
            _budgetMegabytes = Engine_PeldelixConfig.Int(file, "texture_cache_max_mb", 0);
            _workers = Engine_PeldelixConfig.Int(file, "texture_upscaling_workers", 0);

            var workers = Environment.GetEnvironmentVariable("PELDELIX_TEX_WORKERS");
            // An unparseable value is ignored and the file value stays.
            if (workers != null && int.TryParse(workers.Trim(), out var w))
            {
                _workers = w;
            }

            var budget = Environment.GetEnvironmentVariable("PELDELIX_TEX_CACHE_MB");
            if (budget != null && int.TryParse(budget.Trim(), out var m))
            {
                _budgetMegabytes = m;
            }
            var pubGameRaster = Environment.GetEnvironmentVariable("PELDELIX_PUBGAME_RASTER_PERCENT");
            if (pubGameRaster != null && int.TryParse(pubGameRaster.Trim(), out var rasterPercent))
            {
                _pubGameRasterScale = rasterPercent / 100f;
            }
            var pubGameVector = EnvFlag("PELDELIX_PUBGAME_VECTOR");
            if (pubGameVector.HasValue)
            {
                _pubGameVectorShapes = pubGameVector.Value;
            }

            // Materials modernization is a session master; an environment
            // override wins outright.
            var matInit = EnvFlag("PELDELIX_MATERIALS_MODERNIZED");
            // The environment master outranks the file master; dependents follow it only when the
            // file does not name them.
            if (matInit.HasValue)
            {
                _modernized = matInit.Value;
                _source += " +env";
                // Dependent defaults re-resolve against the new master, but an
                // explicit key in the ini still outranks the master.
                if (!file.ContainsKey("texture_upscaling_enabled"))
                {
                    _upscaleEnabled = matInit.Value;
                }
                if (!file.ContainsKey("texture_orm_enabled"))
                {
                    _ormEnabled = matInit.Value;
                }
            }

            var upscale = EnvFlag("PELDELIX_TEX_UPSCALE");
            if (upscale.HasValue)
            {
                // Applied after the master, so an explicit PELDELIX_TEX_UPSCALE wins over both.
                _upscaleEnabled = upscale.Value;
                _source += " +env";
            }

            var model = Environment.GetEnvironmentVariable("PELDELIX_TEX_MODEL");
            // Empty or unset leaves the file value; whitespace-only would be kept as an empty
            // string after Trim.
            if (!string.IsNullOrEmpty(model))
            {
                _model = model.Trim();
            }

            var weights = Environment.GetEnvironmentVariable("PELDELIX_TEX_WEIGHTS");
            if (!string.IsNullOrEmpty(weights))
            {
                _weights = weights.Trim();
            }

            var orm = EnvFlag("PELDELIX_TEX_ORM");
            if (orm.HasValue)
            {
                _ormEnabled = orm.Value;
            }

            var cache = EnvFlag("PELDELIX_TEX_CACHE");
            if (cache.HasValue)
            {
                _cacheEnabled = cache.Value;
            }

            // Taken before the auto fill, so true means a positive value came from the file or the
            // environment.
            _workersFromFile = _workers > 0;
            _budgetFromFile = _budgetMegabytes > 0;
            _workersAuto = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
            // Depends on the final upscale flag, so PELDELIX_TEX_UPSCALE also changes the default
            // budget.
            _budgetAuto = _upscaleEnabled ? 12288 : 4096;

            if (_workers <= 0)
            {
                // Half the cores, then clamped below: 16 cores gives 8, then 4; 1 core gives 0,
                // then 1.
                _workers = Environment.ProcessorCount / 2;
            }

            if (_budgetMegabytes <= 0)
            {
                _budgetMegabytes = _upscaleEnabled ? 12288 : 4096;
            }

            _workers = Math.Clamp(_workers, 1, 4);
            // The 64 MB floor also applies to explicit values: 10 becomes 64.
            _budgetMegabytes = Math.Max(64, _budgetMegabytes);
            _ormAoStrength = Math.Clamp(_ormAoStrength, 0f, 4f);
        }
    }

    /// <returns>null when unset; false for 0/off/false/no, true for anything else.</returns>
    private static bool? EnvFlag(string name)
    {
        // Unset or blank returns null; any other text, such as "yes" or "2", is true.
        var raw = (Environment.GetEnvironmentVariable(name) ?? string.Empty).Trim().ToLowerInvariant();
        if (raw.Length == 0)
        {
            return null;
        }

        return raw switch
        {
            "0" or "off" or "false" or "no" => false,
            _ => true,
        };
    }

    /// <returns>null when unset or not a number.</returns>
    private static int? EnvInt(string name)
    {
        return int.TryParse((Environment.GetEnvironmentVariable(name) ?? string.Empty).Trim(), out var v)
            ? v
            : null;
    }

    /// <summary>Logs the single startup line.</summary>
    public static void Report()
    {
        GD.Print(Describe());
    }

    public static string Describe()
    {
        Load();
        // Example: workers=2 set on an 8-core machine prints "2 (set; 0 would pick 4)".
        var workers = _workersFromFile && Workers != _workersAuto
            ? $"{Workers} (set; 0 would pick {_workersAuto})"
            : $"{Workers}";
        var budget = _budgetFromFile && BudgetMegabytes != _budgetAuto
            ? $"{BudgetMegabytes}MB (set; 0 would pick {_budgetAuto}MB)"
            : $"{BudgetMegabytes}MB";
        // A raster scale of zero or less is shown as "window".
        var raster = PubGameVectorShapes ? "vector" : PubGameRasterScale <= 0f ? "window" : $"{PubGameRasterScale:F2}x";
        return $"[tex] settings: modernized={Modernized} upscale={UpscaleEnabled} cache={CacheEnabled} "
               + $"workers={workers} budget={budget} model={Model} weights={Weights} "
               + $"orm={OrmEnabled} ao={OrmAoStrength:F2} metal={OrmMetallicStrength:F2} "
               + $"height={OrmHeight} "
               + $"pubraster={raster} ({Source})";
    }
}
