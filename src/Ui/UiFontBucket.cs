namespace Peldelix.Ui;

using System.Numerics;
using Peldelix.Ui;

// UiFontBucket
/* The widget-layer font-size seam: PubGames names a bucket, this layer maps
   it to the engine's shared font record. */
public enum UiFontBucket { Small, Normal, Large }
