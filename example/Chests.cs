using System;
using UnityEngine;

/// <summary>Part 001's scene: chests in every state, and the hover text of each.</summary>
public static class Chests
{
    /// <summary>A chest of the given slots, holding one item of max stack 10 per given stack.</summary>
    public static Container Chest(string name, int slots, params int[] stacks)
    {
        Container chest = new GameObject(name).AddComponent<Container>();
        chest.m_name = name;
        chest.m_inventory = new Inventory(slots, 1);
        foreach (int stack in stacks)
            chest.m_inventory.GetAllItems().Add(new ItemDrop.ItemData { m_stack = stack, m_shared = { m_name = "Wood", m_maxStackSize = 10 } });
        return chest;
    }

    public static void Play(string config)
    {
        Host.Start(config);
        Host.Load();
        Console.WriteLine("== 001 Better Chest Status: hover texts ==");
        foreach (Container chest in new[] { Chest("Free slot", 2, 10), Chest("Every slot full", 2, 10, 10), Chest("Room in a stack", 2, 10, 4), Chest("Empty", 2) })
            Console.WriteLine(chest.GetHoverText().Split('\n')[0]);
    }
}
