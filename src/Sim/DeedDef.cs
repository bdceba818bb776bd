/*
 * Plain data record with five public text fields and an integer goal.
 */
using System.Security.Cryptography;
using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>
    /// Unassigned strings stay null and goal stays zero.
    /// </summary>
    public class DeedDef { public string id, name, desc, reward, stat; public int goal; }
}
