// Stand-in for the game's player controller.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public ulong playerClientId;
    public ulong actualClientId;
    public int currentSuitID;

    // The game calls this when the local player has joined a game: the player becomes the local one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectClientToPlayerObject()
    {
        if (StartOfRound.Instance != null) StartOfRound.Instance.localPlayerController = this;
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = this;
    }

    // Stand-in only: the player model as the game's prefabs have it (two skinned meshes in the
    // standard lit material and the rig's bones), built under parent; the cosmetics mod's preview
    // model is the same.
    public static Transform BuildModel(Transform parent)
    {
        var model = new GameObject("ScavengerModel").transform;
        model.SetParent(parent, false);
        var body = new Material(Shader.Find("HDRP/Lit")) { name = "Scavenger" };
        body.SetColor("_BaseColor", new Color(0.75f, 0.45f, 0.2f));
        foreach (string lod in new[] { "LOD1", "LOD2" })
        {
            var part = new GameObject(lod);
            part.transform.SetParent(model, false);
            part.AddComponent<SkinnedMeshRenderer>().sharedMaterial = body;
        }
        Transform spine = Child(Child(model, "metarig", 0f), "spine", 0.9f);
        Child(spine, "head", 0.8f);
        Child(spine, "chest", 0.5f);
        Child(spine, "hip", 0f);
        Child(spine, "arm.R_lower", 0.3f).localPosition += new Vector3(0.4f, 0f, 0f);
        Child(spine, "shin.L", -0.6f).localPosition += new Vector3(-0.15f, 0f, 0f);
        Child(spine, "shin.R", -0.6f).localPosition += new Vector3(0.15f, 0f, 0f);
        return model;
    }

    private static Transform Child(Transform parent, string name, float height)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(0f, height, 0f);
        return t;
    }
}
