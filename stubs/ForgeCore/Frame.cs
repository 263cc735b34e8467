// Replacement of ForgeCore's frame callbacks and landing work (not the published one): the game
// loop calls RunUpdate and RunLateUpdate once a frame; RunUpdate then runs the landing work queued.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeCore;

public static class Frame
{
    static readonly List<(string Id, Action Tick)> Updates = new(), LateUpdates = new();

    public static float UnscaledTime => Time.unscaledTime;

    // One callback per id and list; registering an id again replaces its callback.
    public static void OnUpdate(string id, Action tick) => Add(Updates, id, tick);

    public static void OnLateUpdate(string id, Action tick) => Add(LateUpdates, id, tick);

    public static void RunUpdate()
    {
        Run(Updates, "update");
        LandingWork.Run();
    }

    public static void RunLateUpdate() => Run(LateUpdates, "late-update");

    static void Add(List<(string Id, Action Tick)> list, string id, Action tick)
    {
        int at = list.FindIndex(e => e.Id == id);
        if (at >= 0) list[at] = (id, tick);
        else list.Add((id, tick));
    }

    // In the order registered; a callback that throws is logged once and the others still run.
    static void Run(List<(string Id, Action Tick)> list, string what)
    {
        foreach (var (id, tick) in list.ToArray())
        {
            try
            {
                tick();
            }
            catch (Exception e)
            {
                Log.For(id).ErrorOnce("frame-" + what + "-failed", $"{id}: the {what} callback failed: {e}");
            }
        }
    }
}

// Work a mod wants done while a level loads (drawing ahead, building buffers), run once each.
public static class LandingWork
{
    static readonly List<(string ModId, string Key, Action Work)> Queue = new();

    // A key already waiting for the mod is not queued twice.
    public static void Add(string modId, string key, Action work)
    {
        if (!Queue.Exists(q => q.ModId == modId && q.Key == key)) Queue.Add((modId, key, work));
    }

    // Runs what is queued, in order, work added meanwhile included; a failure is logged once per key.
    public static void Run()
    {
        while (Queue.Count > 0)
        {
            var (modId, key, work) = Queue[0];
            Queue.RemoveAt(0);
            try
            {
                work();
            }
            catch (Exception e)
            {
                Log.For(modId).ErrorOnce("landing-" + key + "-failed", $"{modId}: landing work {key} failed: {e}");
            }
        }
    }
}
