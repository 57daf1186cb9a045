/*
 * Records one problem found in a mod morph: a location string, an error flag and a message.
 */
using Godot;
using Peldelix.Mods;

namespace Peldelix.Hero;

public readonly record struct ModMorphIssue(string Pointer, bool Error, string Message);
