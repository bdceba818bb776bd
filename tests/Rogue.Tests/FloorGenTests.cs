using System;
using System.Collections.Generic;
using System.Linq;
using Rogue.Sim;
using Xunit;

namespace Rogue.Tests
{
    public class FloorGenTests
    {
        // Every room of a seeded floor is reachable from the start through its links (a
        // secret room through its sealed link), and the same seed builds the same floor.
        [Fact]
        public void SeededFloorIsConnectedAndRepeatable()
        {
            foreach (Biome biome in Enum.GetValues(typeof(Biome)))
            {
                var m = FloorGen.Generate(1234, 2, biome);
                var seen = new HashSet<int> { m.start };
                var todo = new Queue<int>(seen);
                while (todo.Count > 0)
                    foreach (var n in m.rooms[todo.Dequeue()].links)
                        if (seen.Add(n)) todo.Enqueue(n);
                foreach (var r in m.rooms)
                    Assert.True(seen.Contains(r.id) || (r.secret && m.links.Any(l => l.b == r.id && l.sealedShut && seen.Contains(l.a))),
                        $"{biome}: room {r.id} ({r.type}) is cut off");
                Assert.Contains(m.boss, seen);

                var again = FloorGen.Generate(1234, 2, biome);
                Assert.Equal(m.tiles, again.tiles);
                Assert.Equal(m.rooms.Select(r => (r.type, r.rect)), again.rooms.Select(r => (r.type, r.rect)));
                Assert.NotEqual(m.tiles, FloorGen.Generate(99, 2, biome).tiles);
            }
        }
    }
}
