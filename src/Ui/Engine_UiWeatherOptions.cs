/*
 * Declares a settings page for dynamic sky and weather. It holds constant identifiers, a title and
 * a JSON description of each setting's label, type, default and options. The switch page is built
 * from these once, when the class is statically initialised, so the constants must hold valid
 * values before anything reads Page.
 */
using Peldelix.Mods;
using Peldelix.Ui;
namespace Peldelix.Ui {
public static class Engine_UiWeatherOptions {
    /// <summary>
    /// Passed as the page name to SwitchPage.FromDescription when Page is built.
    /// </summary>
    public const string PageName = "DynamicSkyAndWeather";

    public const string OpenCommand = "options:weather";

    /// <summary>
    /// Passed alongside PageName to FromDescription, so the displayed heading and the page
    /// identifier are separate values.
    /// </summary>
    public const string Title = "Dynamic Sky and Weather";

    /// <summary>
    /// A verbatim string, so every JSON quote is written doubled. Each key is one setting: toggles
    /// default to false, and choices list value and label pairs. Each choice default is one of its
    /// own values, for example "theme", shown as Auto, for dynamic_sky_weather. The time-of-day
    /// values are the strings "0" to "23", not numbers, each labelled as an hour such as "07:00".
    /// The aurora "on" and "off" options also carry an aliases list.
    /// </summary>
    public const string Description =
@"{
  ""dynamic_sky_and_weather"":       { ""label"": ""Enable/Disable"", ""type"": ""toggle"", ""default"": false },
  ""dynamic_sky_volumetric_clouds"": { ""label"": ""Volumetric Clouds"", ""type"": ""toggle"", ""default"": false },
  ""dynamic_sky_cloud_shadows"":     { ""label"": ""Cloud Shadows"", ""type"": ""toggle"", ""default"": false },
  ""dynamic_sky_weather"": { ""label"": ""Weather Override"", ""type"": ""choice"", ""default"": ""theme"", ""options"": [
    { ""value"": ""theme"", ""label"": ""Auto"" }, { ""value"": ""clear"", ""label"": ""Clear"" },
    { ""value"": ""partlycloudy"", ""label"": ""Partly Cloudy"" }, { ""value"": ""cloudy"", ""label"": ""Cloudy"" },
    { ""value"": ""overcast"", ""label"": ""Overcast"" }, { ""value"": ""rain"", ""label"": ""Rain"" },
    { ""value"": ""storm"", ""label"": ""Storm"" }, { ""value"": ""snow"", ""label"": ""Snow"" },
    { ""value"": ""fog"", ""label"": ""Fog"" }, { ""value"": ""lightrain"", ""label"": ""Light Rain"" },
    { ""value"": ""lightsnow"", ""label"": ""Light Snow"" }, { ""value"": ""blizzard"", ""label"": ""Blizzard"" } ] },
  ""dynamic_sky_lighting_override"": { ""label"": ""Lighting Override"", ""type"": ""toggle"", ""default"": false },
  ""dynamic_sky_time_of_day"": { ""label"": ""Time of Day Override"", ""type"": ""choice"", ""default"": ""auto"", ""options"": [
    { ""value"": ""auto"", ""label"": ""Auto"" },
    { ""value"": ""0"", ""label"": ""00:00"" }, { ""value"": ""1"", ""label"": ""01:00"" }, { ""value"": ""2"", ""label"": ""02:00"" },
    { ""value"": ""3"", ""label"": ""03:00"" }, { ""value"": ""4"", ""label"": ""04:00"" }, { ""value"": ""5"", ""label"": ""05:00"" },
    { ""value"": ""6"", ""label"": ""06:00"" }, { ""value"": ""7"", ""label"": ""07:00"" }, { ""value"": ""8"", ""label"": ""08:00"" },
    { ""value"": ""9"", ""label"": ""09:00"" }, { ""value"": ""10"", ""label"": ""10:00"" }, { ""value"": ""11"", ""label"": ""11:00"" },
    { ""value"": ""12"", ""label"": ""12:00"" }, { ""value"": ""13"", ""label"": ""13:00"" }, { ""value"": ""14"", ""label"": ""14:00"" },
    { ""value"": ""15"", ""label"": ""15:00"" }, { ""value"": ""16"", ""label"": ""16:00"" }, { ""value"": ""17"", ""label"": ""17:00"" },
    { ""value"": ""18"", ""label"": ""18:00"" }, { ""value"": ""19"", ""label"": ""19:00"" }, { ""value"": ""20"", ""label"": ""20:00"" },
    { ""value"": ""21"", ""label"": ""21:00"" }, { ""value"": ""22"", ""label"": ""22:00"" }, { ""value"": ""23"", ""label"": ""23:00"" } ] },
  ""dynamic_sky_aurora"": { ""label"": ""Aurora"", ""type"": ""choice"", ""default"": ""auto"", ""options"": [
    { ""value"": ""auto"", ""label"": ""Auto (10%)"" },
    { ""value"": ""on"", ""label"": ""On"", ""aliases"": [ ""true"", ""1"" ] },
    { ""value"": ""off"", ""label"": ""Off"", ""aliases"": [ ""false"", ""0"" ] } ] },
  ""dynamic_sky_surface_weather"": { ""label"": ""Surface Weather"", ""type"": ""toggle"", ""default"": false }
}";

    /// <summary>
    /// The switch page built from <see cref="Description"/>.
    /// </summary>
    public static readonly ModSettingsUi.SwitchPage Page = ModSettingsUi.SwitchPage.FromDescription(PageName, Title, Description);
}
}
