namespace Rentador.Rando;

/// <summary>
/// Deterministic PRNG with a fixed, language-independent algorithm
/// (PCG-XSH-RR) so <c>(version, settings, seed)</c> produces identical
/// output on every platform and .NET version. Do not swap this for
/// <see cref="System.Random"/> &#8212; its output is not guaranteed stable
/// across runtime versions and thereby breaks the daily stream.
///
/// <para><c>Next(max)</c> uses rejection sampling rather than
/// <c>value % max</c> to avoid modulo bias. Choosing between hundreds
/// of items makes the bias small but it does skew some picks
/// measurably, so we pay the rejection-loop cost to avoid it.</para>
///
/// <para>For independent streams per concern (so e.g. doors generation
/// doesn't perturb item assignment) wrap each in <see cref="For"/>,
/// which derives a per-stream seed via FNV-1a hash of a label.</para>
/// </summary>
public sealed class Rng
{
    private ulong _state;
    private readonly ulong _inc;

    public Rng(ulong seed, ulong stream = 0)
    {
        // The increment must be odd for the generator's full period. Shifting left and setting bit
        // 0 guarantees that for any stream, though the stream's top bit is dropped.
        _inc = (stream << 1) | 1UL;
        _state = 0;
        // Stepping, adding the seed and stepping again mixes the seed into the state, so the first
        // value returned already depends on it.
        NextUInt();
        _state += seed;
        NextUInt();
    }

    /// <summary>
    /// Build a stream scoped to a labelled generation concern. Two
    /// streams with different labels never interleave, which keeps
    /// e.g. "items" and "doors" decisions independent for the same
    /// settings seed (no cross-contamination if the doors algorithm
    /// is changed).
    /// </summary>
    public static Rng For(int seed, string part)
    {
        // FNV-1a 64-bit offset basis and prime. Each UTF-16 char is hashed as one unit, so a label
        // maps to the same stream on every platform.
        ulong hash = 1469598103934665603UL;
        foreach (char c in part)
        {
            hash = (hash ^ c) * 1099511628211UL;
        }
        // A negative seed is reinterpreted, not rejected: -1 becomes 4294967295.
        return new Rng(unchecked((uint)seed), hash);
    }

    public uint NextUInt()
    {
        ulong oldState = _state;
        // Wraps modulo 2^64. The output below is taken from the old state.
        _state = unchecked(oldState * 6364136223846793005UL + _inc);
        uint xorshifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
        // The top five bits give a rotation of 0..31. Masking (-rot) with 31 keeps the left shift
        // in range when rot is 0.
        int rot = (int)(oldState >> 59);
        return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
    }

    /// <summary>0 &lt;= result &lt; <paramref name="max"/>.</summary>
    public int Next(int max)
    {
        // NextOf on an empty list reaches this with 0 and throws.
        if (max <= 0) throw new System.ArgumentOutOfRangeException(nameof(max));
        uint limit = unchecked((uint)max);
        // Rejection sampling: discard the small biased tail.
        uint threshold = unchecked((0u - limit) % limit);
        uint r;
        do { r = NextUInt(); } while (r < threshold);
        return unchecked((int)(r % limit));
    }

    /// <summary>min &lt;= result &lt; max.</summary>
    public int Next(int min, int max) => max > min ? min + Next(max - min) : min;

    /// <summary>True with the given probability (0..100).</summary>
    public bool NextProbability(int percent) => Next(100) < percent;

    public T NextOf<T>(System.Collections.Generic.IReadOnlyList<T> items)
        => items[Next(items.Count)];

    /// <summary>Fisher-Yates shuffle; returns a shuffled copy.</summary>
    public System.Collections.Generic.List<T> Shuffle<T>(System.Collections.Generic.IEnumerable<T> items)
    {
        var list = new System.Collections.Generic.List<T>(items);
        for (int i = list.Count - 1; i > 0; i--)
        {
            // j spans 0..i inclusive so an element can stay in place.
            int j = Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }

    /// <summary>
    /// Picks one item from a weighted table (the ratio sliders). Weights
    /// don't need to sum to anything in particular; zero-weight entries
    /// are never picked.
    /// </summary>
    public T NextWeighted<T>(System.Collections.Generic.IReadOnlyList<(T Item, double Weight)> table)
    {
        double total = 0;
        foreach (var row in table) total += row.Weight;

        // 0..1 fraction of the total weight that we'd pick at; reaches
        // 1.0 only when NextUInt returns uint.MaxValue, which the tail
        // fallback covers.
        double pick = NextUInt() / 4294967295.0 * total;

        foreach (var row in table)
        {
            // The strict comparison skips zero-weight rows. With weights 16, 10, 3 and a pick of
            // 20, the first row leaves 4 and the second row is returned.
            if (pick < row.Weight) return row.Item;
            pick -= row.Weight;
        }
        // Covers a pick that ends at or past the last boundary, such as one equal to total. An
        // empty table throws here.
        return table[table.Count - 1].Item;
    }
}
