namespace Peldelix.Titles.Fable2.PubGames.Framework;

/* The click-sink leaf hooks back to the Tween family. A click sink exposes
   setX/setY/setXScale/setYScale/setFrame to a single-leaf Tween; the enrolled
   object carries them as interfaces so a step tests the object, not its type. */
public interface IAnimPos { void SetX(float value); void SetY(float value); }
/// <summary>
/// Each hook is its own interface, so an object can enroll for only some properties.
/// </summary>
public interface IAnimScale { void SetXScale(float value); void SetYScale(float value); }
/// <summary>
/// A frame is a whole number, unlike the float position, scale and alpha.
/// </summary>
public interface IAnimFrame { void SetFrame(int frame); }
public interface IAnimAlpha { void SetAlpha(float value); }

/* A single property exposed through setValue (the highlight tint). */
public interface IAnimValue { double Value { get; set; } }
