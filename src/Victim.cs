/*
 * Plain state with no logic: a Victim groups a root transform, rigidbodies, per-body arrays and a
 * list of Wounds, while Drops, Kicks and Runners hold per-event values.
 */
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using UnityEngine;

namespace ZenvaZa;

internal class Victim
{
    public Transform root;
    public Rigidbody[] bodies;
    public float[] wet;
    public Vector3[] lastG;
    public bool[] hasG;
    public float nextRefresh, lastHit;
    public List<Wound> wounds = new();
    public float acc;
    public Vector3 lastHitPos, lastPos;
    public bool hasPos;
}

internal class Wound
{
    public Transform bone;
    public Rigidbody rb;
    public Vector3 lp, ln;
    public float life, lifeMax, acc;
    /// <summary>
    /// Starts at 1, like Drop.size and Drop.chance, so creators can leave it unset.
    /// </summary>
    public float power = 1f;
}

internal class Drop
{
    public Vector3 p, v;
    public float area, age, size = 1f;
    public bool spray;
    public float chance = 1f;
    /// <summary>
    /// No initializer here sets it, so it stays null unless assigned.
    /// </summary>
    public Victim src;
}

internal class Kick
{
    public Victim v;
    public Wound w;
    public Rigidbody rb;
    public Vector3 pre, d;
    public float t0, peak;
}

internal class Runner
{
    public Stain streak, bulb;
    public Vector3 start, dir, n;
    public float len, maxLen, speed, width;
    public float area, off;
}
