/*
 * One passive trait: a type and a single numeric Value.
 */
using System;

[Serializable]
public class BTL_Trait
{
    public string Id;
    public string Name;
    public string Desc;
    public BTL_TraitType Type;
    public float Value; // 例: +0.3 → 防御30%上昇
}
