/*
 * Turns a validated GLB byte array into a VRM 1.0 file by editing its JSON chunk and writing the
 * remaining chunks back unchanged. Complete checks the header and collects humanoid bones from
 * nodes whose names carry a vrm_ prefix. It then adds missing index-finger bones, builds meta,
 * first-person and atlas-based expression data under VRMC_vrm, converts unlit materials to MToon
 * and recomputes position bounds from the binary data. Finally it reserialises and pads the JSON
 * and rebuilds the header. The helpers change the parsed document in place, and AddMToonMaterials
 * relies on extensionsUsed already being set.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class RM_VrmDocument {
    public static byte[] Complete(byte[] glb,string modelName,string author,string[] expressionRows) {
        // The author is counted after trimming, so it must be 1 to 80 characters.
        if(string.IsNullOrWhiteSpace(author)||author.Trim().Length>80)
            throw new ArgumentException(RM_Loc.T("公開用の作者名を1〜80文字で入力してください。"));
        // Requires room for the 12-byte header plus the 8-byte chunk header, the GLB magic,
        // version 2, and a declared total length equal to the array length.
        if(glb.Length<20||BitConverter.ToUInt32(glb,0)!=0x46546C67||BitConverter.ToUInt32(glb,4)!=2||BitConverter.ToUInt32(glb,8)!=glb.Length)
            throw new InvalidDataException(RM_Loc.T("GLBヘッダーが不正です。"));
        // checked turns a length above int.MaxValue into an OverflowException instead of a
        // negative int.
        int jsonLength=checked((int)BitConverter.ToUInt32(glb,12));
        // The JSON chunk must fit after the first 20 bytes and carry the JSON chunk type.
        if(jsonLength<2||jsonLength>glb.Length-20||BitConverter.ToUInt32(glb,16)!=0x4E4F534A)
            throw new InvalidDataException(RM_Loc.T("GLB JSONが不正です。"));

        var doc=JObject.Parse(System.Text.Encoding.UTF8.GetString(glb,20,jsonLength));
        var nodes=(JArray)doc["nodes"];
        var materials=(JArray)doc["materials"];
        var human=new JObject();
        for(int i=0;i<nodes.Count;i++) {
            string name=(string)nodes[i]["name"];
            // A node named vrm_leftHand becomes bone leftHand pointing at its node index; if two
            // nodes share a name, the later one wins.
            if(name!=null&&name.StartsWith("vrm_",StringComparison.Ordinal))human[name.Substring(4)]=new JObject{["node"]=i};
        }
        foreach(string required in RM_VrmGeometry.Required)
            if(human[required]==null)throw new InvalidDataException(RM_Loc.T("出力GLBに必須ボーンがありません: ")+required);
        AddIndexFingerBones(nodes,human);
        var skins=doc["skins"] as JArray;
        if(skins==null||skins.Count==0)throw new InvalidDataException(RM_Loc.T("出力GLBにスキンがありません。"));
        var meshes=new JArray();
        // Every node holding a mesh gets an auto first-person annotation.
        for(int i=0;i<nodes.Count;i++)
            if(nodes[i]["mesh"]!=null)meshes.Add(new JObject{["node"]=i,["type"]="auto"});

        var meta=new JObject {
            ["name"]=string.IsNullOrWhiteSpace(modelName)?"Character":modelName,
            ["version"]="1.0",
            ["authors"]=new JArray(author.Trim()),
            ["licenseUrl"]="https://vrm.dev/licenses/1.0/",
            ["avatarPermission"]="everyone",
            ["commercialUsage"]="corporation",
            ["creditNotation"]="unnecessary",
            ["allowRedistribution"]=true,
            ["modification"]="allowModificationRedistribution",
            ["allowExcessivelyViolentUsage"]=false,
            ["allowExcessivelySexualUsage"]=false,
            ["allowPoliticalOrReligiousUsage"]=false,
            ["allowAntisocialOrHateUsage"]=false,
            ["otherLicenseUrl"]=RM_LegalLinks.TermsUrl,
            ["thirdPartyLicenses"]="AI-generated using VTuber Original Character Maker and Meshy. Rights are granted only to the extent held by the licensor; third-party input rights remain applicable. Meshy Service Assets may be used and redistributed only as incorporated in the generated model, not as standalone assets. No animation clips are included in this VRM. See the application terms."
        };
        var preset=new JObject();
        var custom=new JObject();
        if(expressionRows!=null&&expressionRows.Length>0) {
            // Finds the material named VRM_FaceAtlas; none gives -1, and more than one makes
            // Single throw.
            int atlas=materials.Select((m,i)=>new {m,i}).Where(x=>(string)x.m["name"]=="VRM_FaceAtlas").Select(x=>x.i).DefaultIfEmpty(-1).Single();
            if(atlas<0)throw new InvalidDataException(RM_Loc.T("表情アトラスが出力されませんでした。"));
            string[] presetNames={"aa","ih","ou","ee","oh"};
            // The five mouth presets take columns 1 to 5 of row 0, and each later row becomes a
            // custom at column 0, so 3 rows give expression_1 and expression_2.
            for(int i=0;i<presetNames.Length;i++)preset[presetNames[i]]=Expression(atlas,i+1,0,expressionRows.Length);
            for(int row=1;row<expressionRows.Length;row++)custom["expression_"+row]=Expression(atlas,0,row,expressionRows.Length);
        }

        var vrmc=new JObject {
            ["specVersion"]="1.0",
            ["meta"]=meta,
            ["humanoid"]=new JObject{["humanBones"]=human},
            ["firstPerson"]=new JObject{["meshAnnotations"]=meshes},
            ["expressions"]=new JObject{["preset"]=preset,["custom"]=custom}
        };
        // Existing extensions and extensionsUsed are kept, and VRMC_vrm is listed only once.
        var extensions=doc["extensions"] as JObject??new JObject();
        extensions["VRMC_vrm"]=vrmc;
        doc["extensions"]=extensions;
        var used=doc["extensionsUsed"] as JArray??new JArray();
        if(!used.Values<string>().Contains("VRMC_vrm"))used.Add("VRMC_vrm");
        doc["extensionsUsed"]=used;
        // Must run after extensionsUsed is assigned above, since it casts that entry without a
        // null check.
        AddMToonMaterials(doc);
        // Binary data starts after 12 header bytes, 8 JSON chunk header bytes, the JSON and 8 BIN
        // chunk header bytes, hence 28 plus jsonLength; it is read from the input array, whose
        // layout is unaffected by the new JSON.
        UpdatePositionBounds(doc,glb,28+jsonLength);
        doc.Remove("animations");
        var asset=(JObject)doc["asset"];
        asset["generator"]="VTuber Original Character Maker VRM Export";
        asset["extras"]=new JObject {
            ["digitalSourceType"]="http://cv.iptc.org/newscodes/digitalsourcetype/trainedAlgorithmicMedia",
            ["generator"]="VTuber Original Character Maker",
            ["expressionRows"]=new JArray(expressionRows??Array.Empty<object>())
        };
        byte[] json=System.Text.Encoding.UTF8.GetBytes(doc.ToString(Formatting.None));
        // Rounds up to a multiple of 4, as GLB chunks require: 1001 becomes 1004.
        int paddedJson=json.Length+3&~3;
        using(var output=new MemoryStream()){
            using(var writer=new BinaryWriter(output)){
                writer.Write(0x46546C67u);
                writer.Write(2u);
                // Total length is 20 bytes of header and JSON chunk header, the padded JSON, and
                // every byte after the old JSON chunk, which is copied as it stands.
                writer.Write((uint)(20+paddedJson+glb.Length-20-jsonLength));
                writer.Write((uint)paddedJson);
                writer.Write(0x4E4F534Au);
                writer.Write(json);
                // Padding uses spaces, which keep the JSON valid.
                for(int i=json.Length;i<paddedJson;i++)writer.Write((byte)0x20);
                writer.Write(glb,20+jsonLength,glb.Length-(20+jsonLength));
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// For each hand, keeps a leading run of existing index bones and appends the rest as nested
    /// child nodes, so a missing distal alone goes under the existing intermediate; a present bone
    /// after a missing one rejects the chain.
    /// </summary>
    private static void AddIndexFingerBones(JArray nodes,JObject human){
        foreach(string side in new[]{"left","right"}) {
            string[] chain={side+"IndexProximal",side+"IndexIntermediate",side+"IndexDistal"};
            if(chain.All(name=>human[name]!=null))continue;
            int existing=chain.TakeWhile(name=>human[name]!=null).Count();
            if(chain.Skip(existing).Any(name=>human[name]!=null))
                throw new InvalidDataException(RM_Loc.T("人差し指のボーン階層が不完全です。"));
            int parent=(int)human[side+"Hand"]["node"];
            var position=nodes[parent]["translation"] as JArray;
            // The hand's local x translation gives both the side sign and the scale, so a value
            // near zero leaves no usable direction.
            if(position==null||Math.Abs((double)position[0])<0.001)
                throw new InvalidDataException(RM_Loc.T("互換用の指ボーンを配置できません。腕のTポーズを確認してください。"));
            double normalisedSide=(double)position[0];
            // Each new bone sits at a fraction of the hand's x offset from its parent: with hand x
            // of 0.25 the steps are 0.08, 0.04 and 0.03.
            double[] offsets={0.32,0.16,0.12};
            for(int i=0;i<chain.Length;i++){
                if(human[chain[i]]!=null){parent=(int)human[chain[i]]["node"];continue;}
                // New nodes are appended, so the index is the current count and existing indices
                // stay valid.
                int node=nodes.Count;
                var children=nodes[parent]["children"] as JArray;
                if(children==null){children=new JArray();nodes[parent]["children"]=children;}
                children.Add(node);
                // The extras flag marks bones added here.
                nodes.Add(new JObject{
                    ["name"]="vrm_"+chain[i],
                    ["translation"]=new JArray(normalisedSide*offsets[i],0,0),
                    ["extras"]=new JObject{["vtuberOcmCompatibilityBone"]=true}
                });
                human[chain[i]]=new JObject{["node"]=node};
                parent=node;
            }
        }
    }

    /// <summary>
    /// Only materials already carrying KHR_materials_unlit are converted; the shade colour copies
    /// the RGB of baseColorFactor or white, and the base texture reference is cloned as the shade
    /// texture.
    /// </summary>
    private static void AddMToonMaterials(JObject doc){
        bool any=false;
        foreach(JObject material in (JArray)doc["materials"]) {
            var extensions=material["extensions"] as JObject;
            if(extensions?["KHR_materials_unlit"]==null)continue;
            var pbr=(JObject)material["pbrMetallicRoughness"];
            var fill=pbr["baseColorFactor"] as JArray??new JArray(1,1,1,1);
            var mtoon=new JObject{
                ["specVersion"]="1.0",
                ["transparentWithZWrite"]=false,
                ["renderQueueOffsetNumber"]=0,
                ["shadeColorFactor"]=new JArray(fill.Take(3)),
                ["shadingShiftFactor"]=0,
                ["shadingToonyFactor"]=1,
                ["giEqualizationFactor"]=1,
                ["outlineWidthMode"]="none"
            };
            if(pbr["baseColorTexture"]!=null)mtoon["shadeMultiplyTexture"]=pbr["baseColorTexture"].DeepClone();
            extensions["VRMC_materials_mtoon"]=mtoon;
            any=true;
        }
        var used=(JArray)doc["extensionsUsed"];
        // The extension is listed once, and only when some material was converted.
        if(any&&!used.Values<string>().Contains("VRMC_materials_mtoon"))used.Add("VRMC_materials_mtoon");
    }

    private static void UpdatePositionBounds(JObject doc,byte[] glb,int binaryStart){
        // Recomputes min and max for every POSITION accessor by reading its values from the binary
        // chunk.
        foreach(JToken primitive in doc["meshes"].SelectMany(m=>m["primitives"])) {
            var accessor=doc["accessors"][(int)primitive["attributes"]["POSITION"]];
            // Only non-sparse float VEC3 data is read; 5126 is the glTF float component type.
            if((int)accessor["componentType"]!=5126||(string)accessor["type"]!="VEC3"||accessor["sparse"]!=null)
                throw new InvalidDataException(RM_Loc.T("未対応の頂点データです。"));
            var view=doc["bufferViews"][(int)accessor["bufferView"]];
            // The absolute offset is the chunk start plus view and accessor offsets; the stride
            // defaults to 12, three packed floats.
            int start=binaryStart+((int?)view["byteOffset"]??0);
            start+= (int?)accessor["byteOffset"]??0;
            int stride=(int?)view["byteStride"]??12;
            var min=new[]{double.PositiveInfinity,double.PositiveInfinity,double.PositiveInfinity};
            var max=new[]{double.NegativeInfinity,double.NegativeInfinity,double.NegativeInfinity};
            for(int i=0;i<(int)accessor["count"];i++)
                for(int axis=0;axis<3;axis++){
                    // checked makes an offset past int.MaxValue throw rather than wrap, and a read
                    // beyond the array throws from BitConverter.
                    double value=BitConverter.ToSingle(glb,checked(start+i*stride+axis*4));
                    if(double.IsNaN(value)||double.IsInfinity(value))throw new InvalidDataException(RM_Loc.T("頂点座標が不正です。"));
                    min[axis]=Math.Min(min[axis],value);max[axis]=Math.Max(max[axis],value);
                }
            accessor["min"]=new JArray(min);
            accessor["max"]=new JArray(max);
        }
    }

    /// <summary>
    /// Binds one cell of a 6-column atlas with the given row count: column 2, row 0 of 4 rows gives
    /// scale 1/6 by 1/4 and offset 2/6, 0. isBinary makes the expression fully on or off, and
    /// blinking is blocked while it is active.
    /// </summary>
    private static JObject Expression(int material,int column,int row,int rows){
        return new JObject {
            ["isBinary"]=true,
            ["overrideBlink"]="block",
            ["overrideLookAt"]="none",
            ["overrideMouth"]="none",
            ["textureTransformBinds"]=new JArray(new JObject {
                ["material"]=material,
                ["scale"]=new JArray(1f/6f,1f/rows),
                ["offset"]=new JArray(column/6f,row/(float)rows)
            })
        };
    }
}
