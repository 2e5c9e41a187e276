namespace TriLibCore.Dae.Schema {
    using System.Xml.Serialization;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class gles_sampler_state {
        
        private gles_sampler_wrap wrap_sField;
        
        private gles_sampler_wrap wrap_tField;
        
        private fx_sampler_filter_common minfilterField;

        private fx_sampler_filter_common magfilterField;

        private fx_sampler_filter_common mipfilterField;

        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;

        private string sidField;
        
        public gles_sampler_state() {
            this.wrap_sField = gles_sampler_wrap.REPEAT;
            this.wrap_tField = gles_sampler_wrap.REPEAT;
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(255));
            this.mipmap_biasField = 0F;
        }
        
        [System.ComponentModel.DefaultValueAttribute(gles_sampler_wrap.REPEAT)]
        public gles_sampler_wrap wrap_s {
            get {
                return this.wrap_sField;
            }
            set {
                this.wrap_sField = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(gles_sampler_wrap.REPEAT)]
        public gles_sampler_wrap wrap_t {
            get {
                return this.wrap_tField;
            }
            set {
                this.wrap_tField = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(((byte)(255)))]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(0F)]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string sid {
            get {
                return this.sidField;
            }
            set {
                this.sidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class gles_texture_unit {
        
        private string surfaceField;
        
        private string sampler_stateField;
        
        private gles_texture_unitTexcoord texcoordField;

        private extra[] extraField;

        private string sidField;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string surface {
            get {
                return this.surfaceField;
            }
            set {
                this.surfaceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string sampler_state {
            get {
                return this.sampler_stateField;
            }
            set {
                this.sampler_stateField = value;
            }
        }
        
        public gles_texture_unitTexcoord texcoord {
            get {
                return this.texcoordField;
            }
            set {
                this.texcoordField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string sid {
            get {
                return this.sidField;
            }
            set {
                this.sidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class gles_texture_unitTexcoord {
        
        private string semanticField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string semantic {
            get {
                return this.semanticField;
            }
            set {
                this.semanticField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class cg_newparam {
        
        private fx_annotate_common[] annotateField;
        
        private string semanticField;
        
        private fx_modifier_enum_common modifierField;
        
        private bool modifierFieldSpecified;
        
        private object itemField;
        
        private ItemChoiceType4 itemElementNameField;
        
        private string sidField;
        
        [System.Xml.Serialization.XmlElementAttribute("annotate")]
        public fx_annotate_common[] annotate {
            get {
                return this.annotateField;
            }
            set {
                this.annotateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string semantic {
            get {
                return this.semanticField;
            }
            set {
                this.semanticField = value;
            }
        }
        
        public fx_modifier_enum_common modifier {
            get {
                return this.modifierField;
            }
            set {
                this.modifierField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifierSpecified {
            get {
                return this.modifierFieldSpecified;
            }
            set {
                this.modifierFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType4 ItemElementName {
            get {
                return this.itemElementNameField;
            }
            set {
                this.itemElementNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="token")]
        public string sid {
            get {
                return this.sidField;
            }
            set {
                this.sidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class cg_newarray_type {
        
        private object[] itemsField;
        
        private ItemsChoiceType6[] itemsElementNameField;

        private string lengthField;
        
        [System.Xml.Serialization.XmlElementAttribute("array", typeof(cg_newarray_type))]
        [System.Xml.Serialization.XmlElementAttribute("bool", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("connect_param", typeof(cg_connect_param))]
        [System.Xml.Serialization.XmlElementAttribute("enum", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("fixed", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("int", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("sampler1D", typeof(cg_sampler1D))]
        [System.Xml.Serialization.XmlElementAttribute("sampler2D", typeof(cg_sampler2D))]
        [System.Xml.Serialization.XmlElementAttribute("sampler3D", typeof(cg_sampler3D))]
        [System.Xml.Serialization.XmlElementAttribute("samplerCUBE", typeof(cg_samplerCUBE))]
        [System.Xml.Serialization.XmlElementAttribute("samplerDEPTH", typeof(cg_samplerDEPTH))]
        [System.Xml.Serialization.XmlElementAttribute("samplerRECT", typeof(cg_samplerRECT))]
        [System.Xml.Serialization.XmlElementAttribute("string", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("surface", typeof(cg_surface_type))]
        [System.Xml.Serialization.XmlElementAttribute("usertype", typeof(cg_setuser_type))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemsElementName")]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ItemsElementName")]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemsChoiceType6[] ItemsElementName {
            get {
                return this.itemsElementNameField;
            }
            set {
                this.itemsElementNameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="positiveInteger")]
        public string length {
            get {
                return this.lengthField;
            }
            set {
                this.lengthField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class cg_connect_param {
        
        private string refField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="token")]
        public string @ref {
            get {
                return this.refField;
            }
            set {
                this.refField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public class cg_setuser_type {
        
        private object[] itemsField;
        
        private ItemsChoiceType5[] itemsElementNameField;

        private string nameField;
        
        private string sourceField;
        
        [System.Xml.Serialization.XmlElementAttribute("array", typeof(cg_setarray_type))]
        [System.Xml.Serialization.XmlElementAttribute("bool", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool1x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x1", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4x4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("connect_param", typeof(cg_connect_param))]
        [System.Xml.Serialization.XmlElementAttribute("enum", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("fixed", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed1x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed2x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed3x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("fixed4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float1x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half1x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half2x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half3x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x1", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("half4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("int", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int1x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x1", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4x4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("sampler1D", typeof(cg_sampler1D))]
        [System.Xml.Serialization.XmlElementAttribute("sampler2D", typeof(cg_sampler2D))]
        [System.Xml.Serialization.XmlElementAttribute("sampler3D", typeof(cg_sampler3D))]
        [System.Xml.Serialization.XmlElementAttribute("samplerCUBE", typeof(cg_samplerCUBE))]
        [System.Xml.Serialization.XmlElementAttribute("samplerDEPTH", typeof(cg_samplerDEPTH))]
        [System.Xml.Serialization.XmlElementAttribute("samplerRECT", typeof(cg_samplerRECT))]
        [System.Xml.Serialization.XmlElementAttribute("setparam", typeof(cg_setparam))]
        [System.Xml.Serialization.XmlElementAttribute("string", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("surface", typeof(cg_surface_type))]
        [System.Xml.Serialization.XmlElementAttribute("usertype", typeof(cg_setuser_type))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemsElementName")]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ItemsElementName")]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemsChoiceType5[] ItemsElementName {
            get {
                return this.itemsElementNameField;
            }
            set {
                this.itemsElementNameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="token")]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
    }
}
