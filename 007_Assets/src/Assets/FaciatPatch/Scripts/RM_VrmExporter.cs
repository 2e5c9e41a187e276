/*
 * Exports a created character as a VRM file. ExportAsync loads the rigged model into an inactive
 * workspace and freezes its animation. It then prepares meshes and materials, bakes the saved
 * facial expressions into one atlas through BuildExpressions, and normalizes the pose. Finally it
 * writes a GLB to a temporary file and turns its bytes into the VRM output. Every Unity object
 * created along the way goes into one owned list, which the finally block destroys together with
 * the temporary GLB and the copied expression directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using RuntimeMeshy.ExportBridge;
using UnityEngine;
public static class RM_VrmExporter
{
    /// <summary>
    /// A null character is rejected; otherwise bust mode qualifies on its own, and any other body
    /// mode qualifies only with generation mode "split" or "chest-blend".
    /// </summary>
    public static bool Supports(RM_MeshySave.CreatedCharacter c)
        => c!=null && (c.bodyMode=="bust"||c.generationMode is "split"or"chest-blend");
    public static async UniTask ExportAsync(RM_MeshySave.CreatedCharacter character,string outputPath,
        string author,Action<string> progress,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if(!Supports(character))throw new InvalidOperationException(RM_Loc.T("VRM出力は全身ver2・ver3とバストアップが対象です。"));
        // The trimmed author must be 1 to 80 characters; a whitespace-only name fails the first
        // test.
        if(string.IsNullOrWhiteSpace(author)||author.Trim().Length>80)throw new ArgumentException(RM_Loc.T("公開用の作者名を1〜80文字で入力してください。"));
        // Everything created during export is collected here so the finally block can destroy it
        // even when a step throws.
        var owned=new List<UnityEngine.Object>();
        // The workspace starts inactive, so loaded models stay dormant until it is activated
        // further down.
        var holder=new GameObject("VRMExportWorkspace");owned.Add(holder);holder.SetActive(false);
        // The unique key names the private expression directory under the same facepatch_v6 root
        // as the character's own data, and BuildExpressions passes it to the face controller.
        var temporaryKey="vrm_export_"+Guid.NewGuid().ToString("N");
        var storage=Path.Combine(Application.persistentDataPath,"meshy","facepatch_v6",temporaryKey);
        // The intermediate GLB sits next to the output and is deleted in finally whether export
        // succeeds or not.
        var temporaryFile=outputPath+".working.glb";
        try
        {
            progress?.Invoke(RM_Loc.T("VRM用のモデルを読み込んでいます…"));
            var path=ResolveRig(character);
            // FBX rigs also receive the stub cut-plane fraction; any other path is loaded as a
            // local GLB.
            GameObject source=RM_RuntimeFbxLoader.IsFbxPath(path)
                ?await RM_RuntimeFbxLoader.LoadHumanoidFbxAsync(path,holder.transform,ct,
                    character.rigStubCutPlaneFraction)
                :await RM_GltfRuntimeLoader.LoadLocalGlbAsync(path,holder.transform,ct);
            ct.ThrowIfCancellationRequested();if(source==null)throw new InvalidOperationException(
                RM_Loc.T("VRM用モデルを読み込めませんでした。"));
            // Isolate the model from the game's normal cameras.
            foreach(var transform in source.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer=31;
            // The exporter only needs a humanoid T-pose, so keep the rig but
            // stop and disable all animation.
            foreach(var animator in source.GetComponentsInChildren<Animator>(true))animator.enabled=false;
            foreach(var animation in source.GetComponentsInChildren<Animation>(true)){animation.Stop();animation.enabled=false;}
            foreach(var meshRenderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Each renderer gets its own mesh copy, so the stripping and UV splitting below
                // change only meshes this export owns.
                meshRenderer.sharedMesh=UnityEngine.Object.Instantiate(meshRenderer.sharedMesh);
                owned.Add(meshRenderer.sharedMesh);
            }
            // Cached FBX files may have skipped appearance restoration. The
            // existing loader/bind-pose logic is still used, then the previously
            // saved GLB supplies only material/image semantics.
            if(character.appearanceRestoredVersion<=0&&File.Exists(character.gen)&&character.gen!=path)
            {
                // The saved GLB is loaded only as a source of materials, and its renderers are
                // disabled so it never draws.
                var glb=await RM_GltfRuntimeLoader.LoadLocalGlbAsync(character.gen,holder.transform,ct);
                ct.ThrowIfCancellationRequested();if(glb==null)throw new InvalidOperationException(RM_Loc.T("見た目の復元用モデルを読み込めませんでした。"));
                foreach(var renderer in glb.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled=false;
                // The node-to-character transfer reports how many it moved; the general transfer
                // runs only when that count is zero.
                if(RM_MeshyMaterialTransfer.TransferNode0ToChar1(glb,source)==0)
                    RM_MeshyMaterialTransfer.Transfer(glb,source);
            }
            // When no stub material name is stored, "DUMMY_RIG_STUB" is used.
            RM_RuntimeFbxLoader.StripRigStubGeometry(source,character.rigStubCutPlaneFraction,
                string.IsNullOrWhiteSpace(character.rigStubMaterialName)?"DUMMY_RIG_STUB":character.rigStubMaterialName);
            // Stripping can leave new meshes on the renderers, so they are tracked again; Distinct
            // in finally removes the repeats.
            foreach(var meshRenderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if(meshRenderer.sharedMesh!=null)owned.Add(meshRenderer.sharedMesh);
            // Replace the final body/clothing materials with a flat unlit look
            // before writing VRM.
            RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(source,true);
            if(character.generationMode=="chest-blend")
                SplitChestBlendHalves(source,owned);
            // Forcing rendering off before the workspace is activated keeps the model invisible,
            // and the materials are recorded for cleanup.
            foreach(var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff=true;
                owned.AddRange(renderer.sharedMaterials.Where(m=>m!=null));
            }
            holder.SetActive(true);
            progress?.Invoke(RM_Loc.T("保存済みの表情をVRMへ組み込んでいます…"));
            // The returned names are the atlas row keys, in row order, and are passed to the VRM
            // document later.
            var names=await BuildExpressions(source,character,storage,temporaryKey,owned,ct);
            ct.ThrowIfCancellationRequested();
            progress?.Invoke(RM_Loc.T("髪の補正とTポーズ変換を行っています…"));
            // Normalize returns the hierarchy that is actually exported, so its renderers are
            // silenced again.
            var normalized=RM_VrmGeometry.Normalize(source,character,owned);
            foreach(var renderer in normalized.GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff=true;
            var written=await RM_GltfExportBridge.SaveGlbAsync(normalized,temporaryFile);
            ct.ThrowIfCancellationRequested();
            // The export counts as failed if either the bridge reports false or no file appeared.
            if(!written||!File.Exists(temporaryFile))
                throw new InvalidOperationException(RM_Loc.T("VRMのメッシュ出力に失敗しました。"));
            var binary=RM_VrmDocument.Complete(File.ReadAllBytes(temporaryFile),
                character.label,author,names);
            // The output path is written only here, after every earlier step has succeeded.
            File.WriteAllBytes(outputPath,binary);
        }
        finally
        {
            // Objects are destroyed in reverse order of creation, each only once.
            foreach(var o in owned.Where(o=>o!=null).Distinct().Reverse())if(o!=null)UnityEngine.Object.Destroy(o);
            if(File.Exists(temporaryFile))File.Delete(temporaryFile);
            if(Directory.Exists(storage))Directory.Delete(storage,true);
        }
    }
    // Splits each double-width texture along its fixed UV halves and gives
    // each half its own texture and material.
    static void SplitChestBlendHalves(GameObject source,List<UnityEngine.Object> owned)
    {
        // Each submesh is handled on its own, and extra body submeshes are appended only after all
        // originals.
        foreach(var r in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh=r.sharedMesh;var materials=r.sharedMaterials;
            if(mesh==null||materials==null)continue;
            // The split needs exactly one UV per vertex; any other mesh is left untouched.
            var uvs=mesh.uv;if(uvs==null||uvs.Length!=mesh.vertexCount)continue;
            var remapped=(Vector2[])uvs.Clone();
            // Side records the half each vertex belongs to: 1 for the left (head) half and 2 for
            // the right (body) half. It is shared across submeshes, so a vertex claimed by both
            // halves aborts the split, because one UV cannot be remapped two ways.
            var side=new byte[uvs.Length];
            var triangles=new List<int[]>();var outMats=new List<Material>();
            var appendedSubs=new List<(int[]t,Material m)>();bool split=false;
            for(int s=0;s<mesh.subMeshCount;s++)
            {
                var tri=mesh.GetTriangles(s);
                // Submeshes without a matching material get null and stay unsplit.
                Material m=s<materials.Length?materials[s]:null;
                triangles.Add(tri);outMats.Add(m);
                var tex=MainTexture(m);
                // Only textures exactly twice as wide as tall qualify, for example 2048x1024.
                if(tex==null||tex.width!=tex.height*2)continue;
                var head=new List<int>();var body=new List<int>();bool ok=true;
                for(int i=0;i<tri.Length&&ok;i+=3)
                {
                    float minU=Mathf.Min(uvs[tri[i]].x,Mathf.Min(uvs[tri[i+1]].x,uvs[tri[i+2]].x));
                    // A triangle with every u at or below 0.5 gets tag 1, one with every u at or
                    // above 0.5 gets tag 2, and one straddling the seam gets 0. For example, u
                    // values of 0.2, 0.4 and 0.6 give max 0.6 and min 0.2, so the tag is 0.
                    byte tag=Mathf.Max(uvs[tri[i]].x,Mathf.Max(uvs[tri[i+1]].x,uvs[tri[i+2]].x))<=0.5f?(byte)1:minU>=0.5f?(byte)2:(byte)0;
                    if(tag==0){ok=false;break;}
                    for(int j=0;j<3;j++)
                    {
                        int v=tri[i+j];
                        if(side[v]!=0&&side[v]!=tag){ok=false;break;}
                        side[v]=tag;
                    }
                    (tag==1?head:body).AddRange(new[]{tri[i],tri[i+1],tri[i+2]});
                }
                // On failure the submesh keeps its original triangles and material.
                if(!ok||head.Count==0||body.Count==0)
                {
                    Debug.LogWarning($"[VrmExport] 全身ver3の画像を頭部側・胴体側へ分けられませんでした（{r.name} submesh={s}）。1枚のまま出力します。");
                    continue;
                }
                // Each half is stretched to fill 0..1: a head u of 0.3 becomes 0.6, and a body u
                // of 0.75 becomes 0.5.
                foreach(int v in head)remapped[v].x=uvs[v].x*2f;
                foreach(int v in body)remapped[v].x=(uvs[v].x-0.5f)*2f;
                // Head triangles replace the submesh in place, so existing submesh-to-material
                // indices still line up.
                triangles[s]=head.ToArray();
                outMats[s]=HalfMaterial(m,tex,0f,"_Head",owned);
                appendedSubs.Add((body.ToArray(),HalfMaterial(m,tex,0.5f,"_Body",owned)));
                split=true;
            }
            if(!split)continue;
            foreach(var extra in appendedSubs){triangles.Add(extra.t);outMats.Add(extra.m);}
            // The submesh count must be set before SetTriangles can address the new indices.
            mesh.uv=remapped;mesh.subMeshCount=triangles.Count;
            for(int s=0;s<triangles.Count;s++)mesh.SetTriangles(triangles[s],s,false);
            r.sharedMaterials=outMats.ToArray();
        }
    }
    static Texture MainTexture(Material m)
    {
        if(m==null)return null;
        // _BaseMap is preferred over _MainTex when both are present.
        foreach(var p in new[]{"_BaseMap","_MainTex"})if(m.HasProperty(p)&&m.GetTexture(p)!=null)return m.GetTexture(p);
        return null;
    }
    static Material HalfMaterial(Material material,Texture texture,float offsetX,string suffix,List<UnityEngine.Object> owned)
    {
        // Each half is a square whose side is the source height.
        int size=texture.height;
        var half=new Texture2D(size,size,TextureFormat.RGBA32,false){name=texture.name+suffix,
            wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
        owned.Add(half);
        var temporary=RenderTexture.GetTemporary(size,size,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
        var previous=RenderTexture.active;
        try
        {
            // Scale 0.5 with an x offset of 0 or 0.5 samples the left or the right half of the
            // source into the square target.
            Graphics.Blit(texture,temporary,new Vector2(0.5f,1f),new Vector2(offsetX,0f));
            RenderTexture.active=temporary;
            // ReadPixels copies from the active render texture, so it must run after the
            // assignment above.
            half.ReadPixels(new Rect(0,0,size,size),0,0,false);
            half.Apply(false,false);
        }
        finally
        {
            // The previous active render texture is restored and the temporary one released, even
            // on failure.
            RenderTexture.active=previous;
            RenderTexture.ReleaseTemporary(temporary);
        }
        var clone=new Material(material){name=material.name+suffix};owned.Add(clone);
        foreach(var p in new[]{"_BaseMap","_MainTex"})if(clone.HasProperty(p))
        {
            // Scale and offset are reset so the cloned material shows the whole half texture.
            clone.SetTexture(p,half);clone.SetTextureScale(p,Vector2.one);clone.SetTextureOffset(p,Vector2.zero);
        }
        return clone;
    }
    /// <summary>
    /// The first existing, non-blank path wins. First comes rigged if appearance was restored,
    /// otherwise the rig FBX; then rigged, then merged.
    /// </summary>
    static string ResolveRig(RM_MeshySave.CreatedCharacter c)
        => new[]{c.appearanceRestoredVersion>0?c.rigged:c.rigFbxPath,c.rigged,c.merged}
            .FirstOrDefault(p=>!string.IsNullOrWhiteSpace(p)&&File.Exists(p))
            ?? throw new InvalidOperationException(RM_Loc.T("骨付きモデルがこの端末にありません。一度キャラを開いてから出力してください。"));
    // Each 1024-square cell is a saved expression baked through the face
    // controller; rows are expressions, columns are mouth shapes.
    static async UniTask<string[]> BuildExpressions(GameObject source,RM_MeshySave.CreatedCharacter c,
        string storage,string temporaryKey,List<UnityEngine.Object> owned,CancellationToken ct)
    {
        // This is the character's own expression directory; its files are copied into the export's
        // private storage.
        var source2=Path.Combine(Application.persistentDataPath,"meshy","facepatch_v6",
            RM_RuntimeImageIO.SanitizeFileStem(c.facePatchStorageKey??""));
        if(string.IsNullOrWhiteSpace(c.facePatchStorageKey)||!Directory.Exists(source2))
            throw new InvalidOperationException(RM_Loc.T("表情データがこの端末にありません。一度キャラを開いて表情を読み込んでください。"));
        Directory.CreateDirectory(storage);
        // Only top-level PNG and JSON files are copied.
        foreach(var file in Directory.GetFiles(source2))
            if(Path.GetExtension(file)==".png"||Path.GetExtension(file)==".json")
                File.Copy(file,Path.Combine(storage,Path.GetFileName(file)));
        var face=source.AddComponent<RM_FacePatchController>();
        face.ConfigureVrmExportProjection();
        // Initialization uses the temporary key, so it works from the copied files.
        if(!face.Initialize(source,source.transform,null,temporaryKey,false,false,null,
            bustMode:c.bodyMode=="bust"))
            throw new InvalidOperationException(RM_Loc.T("VRM用の顔投影を準備できませんでした。"));
        // The face controller can add renderers and materials, so they are silenced and tracked
        // again.
        foreach(var renderer in source.GetComponentsInChildren<Renderer>(true))
        {
            renderer.forceRenderingOff=true;
            owned.AddRange(renderer.sharedMaterials.Where(m=>m!=null));
        }
        // Row 0 is always the default lip-sync expression. The other rows are palette keys and
        // then custom keys, skipping the default and any key without a "__close.png", with
        // duplicates removed.
        var rows=new List<string>{face.DefaultLipSyncExpressionKey};
        rows.AddRange(face.GetAvailableExpressionPaletteEntries(false).Select(e=>e.Item1)
            .Concat(face.GetCustomExpressions().Select(e=>e.key))
            .Where(k=>k!=rows[0]&&File.Exists(Path.Combine(storage,k+"__close.png")))
            .Distinct());
        // The width of 6 cells (6144 pixels) must fit the device limit, and the height is capped
        // at 8192, which allows at most 8 rows.
        if(6*1024>SystemInfo.maxTextureSize||rows.Count*1024>Mathf.Min(8192,SystemInfo.maxTextureSize))
            throw new InvalidOperationException(RM_Loc.T("表情数がVRMアトラスの上限を超えています。"));
        var atlas=new Texture2D(6*1024,rows.Count*1024,TextureFormat.RGBA32,false);
        owned.Add(atlas);atlas.name="VRM_FaceAtlasTexture";atlas.wrapMode=TextureWrapMode.Clamp;atlas.filterMode=FilterMode.Bilinear;
        // The column order fixes each mouth shape's horizontal position in the atlas.
        string[] mouths={"close","a","i","u","e","o"};
        for(int row=0;row<rows.Count;row++)
            for(int col=0;col<6;col++)
            {
                ct.ThrowIfCancellationRequested();
                var key=rows[row]+"__"+mouths[col];
                // Every row must have all six mouth variants baked; a missing one aborts the
                // export.
                var source3=face.BakeSavedVrmExpression(key);
                if(source3==null)throw new InvalidOperationException(RM_Loc.T("VRMに必要な保存済み表情がありません: ")+key);
                try
                {
                    var temporary=RenderTexture.GetTemporary(1024,1024,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
                    var previous=RenderTexture.active;
                    try
                    {
                        Graphics.Blit(source3,temporary);
                        RenderTexture.active=temporary;
                        // Rows are written from the top because texture y starts at the bottom:
                        // with 3 rows, row 0 lands at y=2048.
                        atlas.ReadPixels(new Rect(0,0,1024,1024),col*1024,(rows.Count-1-row)*1024,false);
                    }
                    finally
                    {
                        RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temporary);
                    }
                }
                finally{UnityEngine.Object.Destroy(source3);}
                // Yielding after each cell spreads the baking across frames and allows
                // cancellation between cells.
                await UniTask.Yield(PlayerLoopTiming.Update,ct);
            }
        // Pixels are uploaded once, after every cell is filled.
        atlas.Apply(false,false);
        var material=face.VrmProjectionMaterial;
        if(material==null)throw new InvalidOperationException(RM_Loc.T("顔のマテリアルが見つかりません。"));
        material.name="VRM_FaceAtlas";
        foreach(var p in new[]{"_BaseMap","_MainTex"})if(material.HasProperty(p))
        {
            material.SetTexture(p,atlas);
            // The scale and offset select the top-left cell, which is the default expression with
            // a closed mouth; with 4 rows the y offset is 0.75.
            material.SetTextureScale(p,new Vector2(1f/6f,1f/rows.Count));
            material.SetTextureOffset(p,new Vector2(0,(rows.Count-1f)/rows.Count));
        }
        // Remove the live expression quads from the exported hierarchy.
        foreach(var renderer in source.GetComponentsInChildren<Renderer>(true))
            if(renderer.name.StartsWith("RuntimeFace",StringComparison.Ordinal))renderer.enabled=false;
        // The controller is disabled, and the returned keys follow the atlas row order.
        face.enabled=false;
        return rows.ToArray();
    }
}
