/*
 * Shader families; Standard is the zero member and so the default.
 */
namespace Peldelix.Models;

public enum ShaderFamily
{
    Standard,
    TreeCanopy,
    TreeTrunk,
    Scatter,
    Grass,
}
