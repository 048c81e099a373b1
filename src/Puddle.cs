/*
 * Keeps the mesh objects drawn as ground stains in a first-in, first-out pool capped at cap, plus
 * the per-puddle data a stain can belong to. Acquire recycles the oldest stain when the pool is
 * full: it removes that stain's puddle from Core.puddles and destroys the puddle's mesh. If
 * nothing can be reused, it builds a new object that neither casts nor receives shadows.
 */
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenvaZa;

internal class Stain { public GameObject go; public Transform tr; public MeshFilter mf; public MeshRenderer mr; public float born; public int stage; public Puddle owner; }

internal class Puddle
{
    public Vector3 c, n, px, py; public float area, probeR, off;
    public Stain st; public Mesh mesh;
    public float[] noise = new float[Core.PV];
    public float[] cur = new float[Core.PV]; public float[] lim = new float[Core.PV]; public float[] goal = new float[Core.PV];
    public bool needProbe = true, goalDirty = true, dirty = true;
}

internal class Pool
{
    public IEnumerable<Stain> All => q;
    public int cap = 400;
    private readonly Queue<Stain> q = new();

    public Stain Acquire(Mesh mesh, Material mat)
    {
        Stain head = null;
        // Loops so that a lowered cap drops every excess entry; e.g. cap 400 with 402 queued
        // dequeues three, reuses the first live one and destroys the other two.
        while (q.Count >= cap && q.Count > 0)
        {
            var o = q.Dequeue();
            if (o.owner != null) { Core.puddles.Remove(o.owner); if (o.owner.mesh != null) UnityEngine.Object.Destroy(o.owner.mesh); o.owner = null; }
            // Entries whose GameObject is already destroyed are discarded, not reused.
            if (o.go == null) continue;
            if (head == null) head = o;
            else UnityEngine.Object.Destroy(o.go);
        }
        if (head == null)
        {
            head = new Stain();
            head.go = new GameObject("FB_stain");
            head.tr = head.go.transform;
            head.mf = head.go.AddComponent<MeshFilter>();
            head.mr = head.go.AddComponent<MeshRenderer>();
            head.mr.shadowCastingMode = ShadowCastingMode.Off;
            head.mr.receiveShadows = false;
        }
        head.go.SetActive(true);
        head.mf.sharedMesh = mesh;
        head.mr.sharedMaterial = mat;
        head.born = Time.time;
        head.stage = 0;
        // Goes to the tail, so a recycled stain counts as newest and is evicted last.
        q.Enqueue(head);
        return head;
    }

    public void Clear()
    {
        foreach (var s in q)
            if (s.go != null) UnityEngine.Object.Destroy(s.go);
        q.Clear();
    }
}
