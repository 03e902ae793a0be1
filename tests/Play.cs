using System;
using System.IO;
using System.Linq;
using BagOHeim.Example;
using UnityEngine;
using Xunit;

// The host's state is static (the local player, the GUI, the open pack, the settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BagOHeim.Tests
{
    /// <summary>A fresh world with the plug-in started in it as the example starts it; what the game prints is kept.</summary>
    public sealed class Play : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bagoheim-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = System.Console.Out;

        public Play(string config = null)
        {
            System.Console.SetOut(_out);
            Host = Host.Start(_dir, config);
        }

        public Host Host { get; }
        public string Output => _out.ToString();
        public string ConfigFile => Path.Combine(_dir, BagOHeimPlugin.Guid + ".cfg");
        public Inventory Carried => Host.Player.GetInventory();

        /// <summary>Plays the lines and returns what they printed.</summary>
        public string Do(params string[] lines)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Host.Do(line);
            }
            return _out.ToString().Substring(from);
        }

        /// <summary>Gathers a pack's materials and crafts it; with an empty inventory it lands at 0,0.</summary>
        public ItemDrop.ItemData Craft(string pack)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == pack);
            Do(recipe.m_resources.Select(r => $"spawn {r.m_resItem.name} {r.m_amount}").Append("craft " + pack).ToArray());
            return Carried.m_inventory.Last(i => i.m_dropPrefab.name == pack);
        }

        /// <summary>What the pack item holds, as saved on it.</summary>
        public static int Holds(ItemDrop.ItemData pack, string prefab) => Pack.Count(new Pack(pack).LoadInventory(), prefab);

        public static Color IconColour(string prefab) => PackIcons.GameSprite(prefab).texture.GetPixels()[0];

        public void Dispose()
        {
            if (Host.Plugin != null)
            {
                Host.Do("quit");
            }
            PlayerLoop.UnloadScene();
            System.Console.SetOut(_console);
            Directory.Delete(_dir, true);
        }
    }
}
