// Stand-in for Lost City's developer play tools (LostCity.Dev.PlayTools): items for playtests,
// given to the local scout through the game's item API.
using System;
using UnityEngine;

namespace LostCity.Dev
{
    public static class PlayTools
    {
        public static void GiveJetpack() => Give("Jetpack");
        public static void GiveLantern() => Give("Lantern");
        public static void GiveFood() => Give("Marshmallow");
        public static void GiveChainLauncher() => Give("Chain");

        // The shortest-named item whose name holds the word.
        static void Give(string word)
        {
            var me = Character.localCharacter;
            if (me == null || me.player == null) throw new InvalidOperationException("no local scout");
            Item item = null;
            foreach (var it in Resources.LoadAll<Item>("0_Items"))
                if (it.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 && (item == null || it.name.Length < item.name.Length))
                    item = it;
            if (item == null) throw new InvalidOperationException($"no item named like '{word}'");
            var data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            if (!me.player.AddItem(item.itemID, data, out _))
                throw new InvalidOperationException($"no free slot for '{item.name}'");
            Plugin.Log.LogInfo($"Lost City play tools: gave '{item.name}'");
        }
    }
}
