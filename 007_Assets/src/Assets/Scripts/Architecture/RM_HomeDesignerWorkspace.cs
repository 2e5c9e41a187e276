/*
 * Serializable project state: floor map and interior file names, plus the last edit mode,
 * initially FloorMap.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public sealed class RM_HomeDesignerProjectState
{
    public string floorMapFileName;
    public string interiorFileName;
    public RM_HomeDesignerEditMode lastMode = RM_HomeDesignerEditMode.FloorMap;
}
