using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public class Link
    {
        public int a, b;
        public Vector2Int cellA, cellB;
        /// <summary>
        /// Lists the tiles in order, walking from cellA to cellB.
        /// </summary>
        public Vector2Int[] tiles;       // every floor tile of the passage, from one cell to the other
        public bool sealedShut;          // the torched join: once the door's choice is made
        public bool vault;               // behind a safe: past the lock
    }

    public class Room
    {
        public int id;
        public RoomType type;
        public RoomShape shape;
        public FloorMap map;
        public RectInt rect;             // interior tiles (not walls)
        public RectInt cellRect;
        public Vector2 center;
        public bool visited, discovered, cleared, locked, secret, opened;
        public bool guarded;             // a chest's stick: ambushed when opened, Rule of One in force
        public int wavesLeft;
        public int area;                 // interior tile count, for the dead corners' imprints
        public string encounter;
        public float encT;
        public int encState;
        public bool markUsed;                // the deputy's mark, once per room
        public bool contract;                // a job inside: its own click when done, not the floor's
        public bool deputyUsed;              // the deputy's name, once per room
        public bool vault;                   // the grew points: a vault with a coat, room for most
        public bool shopBonus;               // behind the upgraded parlor door: one extra keep
        public bool rerollUsed;              // the counter's hand, once per shelf
        public bool hunters;                 // merc accosts travel here: a hall with a path in
        public string interior;              // a group room trimmed to the outside and one tight shape: the run's public point
        public int insetX = -1, insetY = -1;     // clear tiles margined from rect; -1 = the whole rect

        // contiguous grid cells this room's walls + interior occupy
        public List<Vector2Int> cells = new List<Vector2Int>();
        /// <summary>
        /// Throws if cells is empty, so a room must have at least one cell before this is read.
        /// </summary>
        public Vector2Int cell => cells[0];
        public List<int> links = new List<int>();   // link ids
        public List<Vector2Int> doors = new List<Vector2Int>();   // the real doorways (maze)

        public Vector2 Center => center;

        // Inside the footprint, with a clearance margin — for exits and spawns
        // that must not land in a notch or a doorway.
        public bool Contains(Vector2 p, float inset = 0f)
        {
            if (map.RoomAt(p) != id) return false;
            if (inset <= 0f) return true;
            return map.RoomAt(p + new Vector2(inset, 0f)) == id
                && map.RoomAt(p - new Vector2(inset, 0f)) == id
                && map.RoomAt(p + new Vector2(0f, inset)) == id
                && map.RoomAt(p - new Vector2(0f, inset)) == id;
        }
    }

    public class FloorMap
    {
        public int w, h;
        public Tile[] tiles;
        /// <summary>
        /// Interior tiles only hold a room id, so walls and passages read as -1 even inside a
        /// room's cells.
        /// </summary>
        public short[] roomOf;          // -1 none, else room id (interior only)
        public List<Room> rooms = new List<Room>();
        public List<Link> links = new List<Link>();
        public int start, boss;
        public int gridW, gridH;
        public Biome biome;

        /// <summary>
        /// Any tile outside the grid reads as Void, so neighbour checks near the edge need no
        /// bounds test.
        /// </summary>
        public Tile Get(int x, int y) { return x < 0 || y < 0 || x >= w || y >= h ? Tile.Void : tiles[y * w + x]; }
        /// <summary>
        /// Writes outside the grid are silently dropped.
        /// </summary>
        public void Set(int x, int y, Tile t) { if (x >= 0 && y >= 0 && x < w && y < h) tiles[y * w + x] = t; }
        public int RoomAt(Vector2 p)
        {
            // Uses floor, not truncation, so small negative coordinates land at -1 and fall
            // outside the grid instead of mapping to tile 0.
            int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y);
            return x < 0 || y < 0 || x >= w || y >= h ? -1 : roomOf[y * w + x];
        }
    }
}
