using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldelix.AndroidRuntime;

[JsonSerializable(typeof(AndroidInstallState.State))]
[JsonSerializable(typeof(AndroidPhoneCompiler.BundleManifest))]
[JsonSerializable(typeof(AndroidPhoneLauncher.DiagnosticRequest))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(AndroidTouchCustomLayout.LayoutsFile))]
internal sealed partial class AndroidJsonContext : JsonSerializerContext;
