/*
 * Holds one stage's settings. It is built either empty or by reading its fields from a
 * BinaryBuffer in a fixed order.
 */
using System;
using UnityEngine;
using VContainer;
using VContainer.Unity;
using VContainerFramework.Core;
using Object = UnityEngine.Object;
using UnityWebSocket;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class StageConfig
{
    public long id;
    public string path;
    public string panelClass;
    public int layer;
    public int alreadyOpen;
    public bool usePool;
    public bool showLoading;

    public StageConfig()
    {
    }

    public StageConfig(BinaryBuffer bf)
    {
        // The reads must keep this order and these types to match the buffer's layout, since
        // changing one shifts every later field.
        id = bf.ReadInt64();
        path = bf.ReadString();
        panelClass = bf.ReadString();
        layer = bf.ReadInt32();
        alreadyOpen = bf.ReadInt32();
        usePool = bf.ReadBoolean();
        showLoading = bf.ReadBoolean();
    }
}
