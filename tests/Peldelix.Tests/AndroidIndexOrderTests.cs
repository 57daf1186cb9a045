using Peldelix.AndroidRuntime;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Android's index reordering for the vertex cache (android_optimize_index_order), on a mesh the
/// test builds.
/// </summary>
public sealed class AndroidIndexOrderTests
{
    [Fact]
    public void Optimize_keeps_every_triangle_and_misses_the_vertex_cache_less()
    {
        // A 16 x 16 grid of quads, its triangles shuffled, as a model's indices can come.
        const int side = 17;
        var triangles = new List<int[]>();
        for (int y = 0; y < side - 1; y++)
            for (int x = 0; x < side - 1; x++)
            {
                int a = y * side + x, b = a + 1, c = a + side, d = c + 1;
                triangles.Add([a, c, b]);
                triangles.Add([b, c, d]);
            }
        var random = new Random(3);
        int[] shuffled = triangles.OrderBy(_ => random.Next()).SelectMany(t => t).ToArray();

        int[] ordered = AndroidIndexOrder.Optimize(shuffled);

        // The same triangles, each with its own winding.
        static string Key(int[] list, int t) => $"{list[t * 3]},{list[t * 3 + 1]},{list[t * 3 + 2]}";
        Assert.Equal(Enumerable.Range(0, shuffled.Length / 3).Select(t => Key(shuffled, t)).OrderBy(k => k),
            Enumerable.Range(0, ordered.Length / 3).Select(t => Key(ordered, t)).OrderBy(k => k));
        // A 16-entry FIFO cache, as a small GPU's: fewer than half the misses of the shuffled order.
        static int Misses(int[] list)
        {
            var cache = new Queue<int>();
            int misses = 0;
            foreach (int index in list)
            {
                if (cache.Contains(index)) continue;
                misses++;
                cache.Enqueue(index);
                if (cache.Count > 16) cache.Dequeue();
            }
            return misses;
        }
        Assert.True(Misses(ordered) * 2 < Misses(shuffled), $"{Misses(ordered)} misses against {Misses(shuffled)}");
    }
}
