namespace TriLibCore.DAE.Schema {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IsNullable=false)]
    public partial class extra {
        
        private System.Xml.XmlElement[] anyField;
        
        private string idField;
        
        private string nameField;
        
        private string typeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NMTOKEN")]
        public string type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class fx_annotate_common {
        
        private object itemField;
        
        private ItemChoiceType4 itemElementNameField;
        
        private string nameField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("bool", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("float", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("int", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("string", typeof(string))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType4 ItemElementName {
            get {
                return this.itemElementNameField;
            }
            set {
                this.itemElementNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class common_color_or_texture_typeColor {
        
        private string sidField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string sid {
            get {
                return this.sidField;
            }
            set {
                this.sidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class common_color_or_texture_typeParam {
        
        private string refField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string @ref {
            get {
                return this.refField;
            }
            set {
                this.refField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class common_float_or_param_typeFloat {
        
        private string sidField;
        
        private float valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string sid {
            get {
                return this.sidField;
            }
            set {
                this.sidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public float Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class common_float_or_param_typeParam {
        
        private string refField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string @ref {
            get {
                return this.refField;
            }
            set {
                this.refField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class common_transparent_type : common_color_or_texture_type {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_sampler1D {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public cg_sampler1D() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_sampler2D {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public cg_sampler2D() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_sampler3D {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public cg_sampler3D() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_samplerCUBE {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public cg_samplerCUBE() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_samplerDEPTH {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private extra[] extraField;
        
        public cg_samplerDEPTH() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_samplerRECT {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public cg_samplerRECT() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class gl_sampler1D {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public gl_sampler1D() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class gl_sampler2D {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public gl_sampler2D() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class gl_sampler3D {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public gl_sampler3D() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class gl_samplerCUBE {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public gl_samplerCUBE() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class gl_samplerDEPTH {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private extra[] extraField;
        
        public gl_samplerDEPTH() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class gl_samplerRECT {
        
        private string sourceField;
        
        private fx_sampler_filter_common minfilterField;
        
        private fx_sampler_filter_common magfilterField;
        
        private fx_sampler_filter_common mipfilterField;
        
        private string border_colorField;
        
        private byte mipmap_maxlevelField;
        
        private float mipmap_biasField;
        
        private extra[] extraField;
        
        public gl_samplerRECT() {
            this.minfilterField = fx_sampler_filter_common.NONE;
            this.magfilterField = fx_sampler_filter_common.NONE;
            this.mipfilterField = fx_sampler_filter_common.NONE;
            this.mipmap_maxlevelField = ((byte)(0));
            this.mipmap_biasField = ((float)(0F));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="NCName")]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common minfilter {
            get {
                return this.minfilterField;
            }
            set {
                this.minfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common magfilter {
            get {
                return this.magfilterField;
            }
            set {
                this.magfilterField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(fx_sampler_filter_common.NONE)]
        public fx_sampler_filter_common mipfilter {
            get {
                return this.mipfilterField;
            }
            set {
                this.mipfilterField = value;
            }
        }
        
        /// <remarks/>
        public string border_color {
            get {
                return this.border_colorField;
            }
            set {
                this.border_colorField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(byte), "0")]
        public byte mipmap_maxlevel {
            get {
                return this.mipmap_maxlevelField;
            }
            set {
                this.mipmap_maxlevelField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(float), "0")]
        public float mipmap_bias {
            get {
                return this.mipmap_biasField;
            }
            set {
                this.mipmap_biasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class cg_surface_type {
        
        private string formatField;
        
        private string sizeField;
        
        private string viewport_ratioField;
        
        private uint mip_levelsField;
        
        private bool mipmap_generateField;
        
        private bool mipmap_generateFieldSpecified;
        
        private extra[] extraField;
        
        public cg_surface_type() {
            this.mip_levelsField = ((uint)(0));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        /// <remarks/>
        public string size {
            get {
                return this.sizeField;
            }
            set {
                this.sizeField = value;
            }
        }
        
        /// <remarks/>
        public string viewport_ratio {
            get {
                return this.viewport_ratioField;
            }
            set {
                this.viewport_ratioField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(uint), "0")]
        public uint mip_levels {
            get {
                return this.mip_levelsField;
            }
            set {
                this.mip_levelsField = value;
            }
        }
        
        /// <remarks/>
        public bool mipmap_generate {
            get {
                return this.mipmap_generateField;
            }
            set {
                this.mipmap_generateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mipmap_generateSpecified {
            get {
                return this.mipmap_generateFieldSpecified;
            }
            set {
                this.mipmap_generateFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class glsl_surface_type {
        
        private string formatField;
        
        private string sizeField;
        
        private string viewport_ratioField;
        
        private uint mip_levelsField;
        
        private bool mipmap_generateField;
        
        private bool mipmap_generateFieldSpecified;
        
        private extra[] extraField;
        
        public glsl_surface_type() {
            this.mip_levelsField = ((uint)(0));
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        /// <remarks/>
        public string size {
            get {
                return this.sizeField;
            }
            set {
                this.sizeField = value;
            }
        }
        
        /// <remarks/>
        public string viewport_ratio {
            get {
                return this.viewport_ratioField;
            }
            set {
                this.viewport_ratioField = value;
            }
        }
        
        /// <remarks/>
        [System.ComponentModel.DefaultValueAttribute(typeof(uint), "0")]
        public uint mip_levels {
            get {
                return this.mip_levelsField;
            }
            set {
                this.mip_levelsField = value;
            }
        }
        
        /// <remarks/>
        public bool mipmap_generate {
            get {
                return this.mipmap_generateField;
            }
            set {
                this.mipmap_generateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mipmap_generateSpecified {
            get {
                return this.mipmap_generateFieldSpecified;
            }
            set {
                this.mipmap_generateFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("extra")]
        public extra[] extra {
            get {
                return this.extraField;
            }
            set {
                this.extraField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public partial class glsl_newarray_type {
        
        private object[] itemsField;
        
        private ItemsChoiceType3[] itemsElementNameField;
        
        private string lengthField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("array", typeof(glsl_newarray_type))]
        [System.Xml.Serialization.XmlElementAttribute("bool", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool2", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool3", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("bool4", typeof(bool))]
        [System.Xml.Serialization.XmlElementAttribute("enum", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("float", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float2x2", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float3x3", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("float4x4", typeof(float))]
        [System.Xml.Serialization.XmlElementAttribute("int", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int2", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int3", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("int4", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("sampler1D", typeof(gl_sampler1D))]
        [System.Xml.Serialization.XmlElementAttribute("sampler2D", typeof(gl_sampler2D))]
        [System.Xml.Serialization.XmlElementAttribute("sampler3D", typeof(gl_sampler3D))]
        [System.Xml.Serialization.XmlElementAttribute("samplerCUBE", typeof(gl_samplerCUBE))]
        [System.Xml.Serialization.XmlElementAttribute("samplerDEPTH", typeof(gl_samplerDEPTH))]
        [System.Xml.Serialization.XmlElementAttribute("samplerRECT", typeof(gl_samplerRECT))]
        [System.Xml.Serialization.XmlElementAttribute("surface", typeof(glsl_surface_type))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemsElementName")]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ItemsElementName")]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemsChoiceType3[] ItemsElementName {
            get {
                return this.itemsElementNameField;
            }
            set {
                this.itemsElementNameField = value;
            }
        }
        
        /// <remarks/>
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemChoiceType {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        surface,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemChoiceType1 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        surface,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemChoiceType3 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool1,
        
        /// <remarks/>
        bool1x1,
        
        /// <remarks/>
        bool1x2,
        
        /// <remarks/>
        bool1x3,
        
        /// <remarks/>
        bool1x4,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool2x1,
        
        /// <remarks/>
        bool2x2,
        
        /// <remarks/>
        bool2x3,
        
        /// <remarks/>
        bool2x4,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool3x1,
        
        /// <remarks/>
        bool3x2,
        
        /// <remarks/>
        bool3x3,
        
        /// <remarks/>
        bool3x4,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        bool4x1,
        
        /// <remarks/>
        bool4x2,
        
        /// <remarks/>
        bool4x3,
        
        /// <remarks/>
        bool4x4,
        
        /// <remarks/>
        connect_param,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @fixed,
        
        /// <remarks/>
        fixed1,
        
        /// <remarks/>
        fixed1x1,
        
        /// <remarks/>
        fixed1x2,
        
        /// <remarks/>
        fixed1x3,
        
        /// <remarks/>
        fixed1x4,
        
        /// <remarks/>
        fixed2,
        
        /// <remarks/>
        fixed2x1,
        
        /// <remarks/>
        fixed2x2,
        
        /// <remarks/>
        fixed2x3,
        
        /// <remarks/>
        fixed2x4,
        
        /// <remarks/>
        fixed3,
        
        /// <remarks/>
        fixed3x1,
        
        /// <remarks/>
        fixed3x2,
        
        /// <remarks/>
        fixed3x3,
        
        /// <remarks/>
        fixed3x4,
        
        /// <remarks/>
        fixed4,
        
        /// <remarks/>
        fixed4x1,
        
        /// <remarks/>
        fixed4x2,
        
        /// <remarks/>
        fixed4x3,
        
        /// <remarks/>
        fixed4x4,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float1,
        
        /// <remarks/>
        float1x1,
        
        /// <remarks/>
        float1x2,
        
        /// <remarks/>
        float1x3,
        
        /// <remarks/>
        float1x4,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x1,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float2x3,
        
        /// <remarks/>
        float2x4,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x1,
        
        /// <remarks/>
        float3x2,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float3x4,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x1,
        
        /// <remarks/>
        float4x2,
        
        /// <remarks/>
        float4x3,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        half,
        
        /// <remarks/>
        half1,
        
        /// <remarks/>
        half1x1,
        
        /// <remarks/>
        half1x2,
        
        /// <remarks/>
        half1x3,
        
        /// <remarks/>
        half1x4,
        
        /// <remarks/>
        half2,
        
        /// <remarks/>
        half2x1,
        
        /// <remarks/>
        half2x2,
        
        /// <remarks/>
        half2x3,
        
        /// <remarks/>
        half2x4,
        
        /// <remarks/>
        half3,
        
        /// <remarks/>
        half3x1,
        
        /// <remarks/>
        half3x2,
        
        /// <remarks/>
        half3x3,
        
        /// <remarks/>
        half3x4,
        
        /// <remarks/>
        half4,
        
        /// <remarks/>
        half4x1,
        
        /// <remarks/>
        half4x2,
        
        /// <remarks/>
        half4x3,
        
        /// <remarks/>
        half4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int1,
        
        /// <remarks/>
        int1x1,
        
        /// <remarks/>
        int1x2,
        
        /// <remarks/>
        int1x3,
        
        /// <remarks/>
        int1x4,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int2x1,
        
        /// <remarks/>
        int2x2,
        
        /// <remarks/>
        int2x3,
        
        /// <remarks/>
        int2x4,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int3x1,
        
        /// <remarks/>
        int3x2,
        
        /// <remarks/>
        int3x3,
        
        /// <remarks/>
        int3x4,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        int4x1,
        
        /// <remarks/>
        int4x2,
        
        /// <remarks/>
        int4x3,
        
        /// <remarks/>
        int4x4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        @string,
        
        /// <remarks/>
        surface,
        
        /// <remarks/>
        usertype,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemChoiceType4 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool1,
        
        /// <remarks/>
        bool1x1,
        
        /// <remarks/>
        bool1x2,
        
        /// <remarks/>
        bool1x3,
        
        /// <remarks/>
        bool1x4,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool2x1,
        
        /// <remarks/>
        bool2x2,
        
        /// <remarks/>
        bool2x3,
        
        /// <remarks/>
        bool2x4,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool3x1,
        
        /// <remarks/>
        bool3x2,
        
        /// <remarks/>
        bool3x3,
        
        /// <remarks/>
        bool3x4,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        bool4x1,
        
        /// <remarks/>
        bool4x2,
        
        /// <remarks/>
        bool4x3,
        
        /// <remarks/>
        bool4x4,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @fixed,
        
        /// <remarks/>
        fixed1,
        
        /// <remarks/>
        fixed1x1,
        
        /// <remarks/>
        fixed1x2,
        
        /// <remarks/>
        fixed1x3,
        
        /// <remarks/>
        fixed1x4,
        
        /// <remarks/>
        fixed2,
        
        /// <remarks/>
        fixed2x1,
        
        /// <remarks/>
        fixed2x2,
        
        /// <remarks/>
        fixed2x3,
        
        /// <remarks/>
        fixed2x4,
        
        /// <remarks/>
        fixed3,
        
        /// <remarks/>
        fixed3x1,
        
        /// <remarks/>
        fixed3x2,
        
        /// <remarks/>
        fixed3x3,
        
        /// <remarks/>
        fixed3x4,
        
        /// <remarks/>
        fixed4,
        
        /// <remarks/>
        fixed4x1,
        
        /// <remarks/>
        fixed4x2,
        
        /// <remarks/>
        fixed4x3,
        
        /// <remarks/>
        fixed4x4,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float1,
        
        /// <remarks/>
        float1x1,
        
        /// <remarks/>
        float1x2,
        
        /// <remarks/>
        float1x3,
        
        /// <remarks/>
        float1x4,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x1,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float2x3,
        
        /// <remarks/>
        float2x4,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x1,
        
        /// <remarks/>
        float3x2,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float3x4,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x1,
        
        /// <remarks/>
        float4x2,
        
        /// <remarks/>
        float4x3,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        half,
        
        /// <remarks/>
        half1,
        
        /// <remarks/>
        half1x1,
        
        /// <remarks/>
        half1x2,
        
        /// <remarks/>
        half1x3,
        
        /// <remarks/>
        half1x4,
        
        /// <remarks/>
        half2,
        
        /// <remarks/>
        half2x1,
        
        /// <remarks/>
        half2x2,
        
        /// <remarks/>
        half2x3,
        
        /// <remarks/>
        half2x4,
        
        /// <remarks/>
        half3,
        
        /// <remarks/>
        half3x1,
        
        /// <remarks/>
        half3x2,
        
        /// <remarks/>
        half3x3,
        
        /// <remarks/>
        half3x4,
        
        /// <remarks/>
        half4,
        
        /// <remarks/>
        half4x1,
        
        /// <remarks/>
        half4x2,
        
        /// <remarks/>
        half4x3,
        
        /// <remarks/>
        half4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int1,
        
        /// <remarks/>
        int1x1,
        
        /// <remarks/>
        int1x2,
        
        /// <remarks/>
        int1x3,
        
        /// <remarks/>
        int1x4,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int2x1,
        
        /// <remarks/>
        int2x2,
        
        /// <remarks/>
        int2x3,
        
        /// <remarks/>
        int2x4,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int3x1,
        
        /// <remarks/>
        int3x2,
        
        /// <remarks/>
        int3x3,
        
        /// <remarks/>
        int3x4,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        int4x1,
        
        /// <remarks/>
        int4x2,
        
        /// <remarks/>
        int4x3,
        
        /// <remarks/>
        int4x4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        @string,
        
        /// <remarks/>
        surface,
        
        /// <remarks/>
        usertype,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemsChoiceType3 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        surface,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemsChoiceType4 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool1,
        
        /// <remarks/>
        bool1x1,
        
        /// <remarks/>
        bool1x2,
        
        /// <remarks/>
        bool1x3,
        
        /// <remarks/>
        bool1x4,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool2x1,
        
        /// <remarks/>
        bool2x2,
        
        /// <remarks/>
        bool2x3,
        
        /// <remarks/>
        bool2x4,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool3x1,
        
        /// <remarks/>
        bool3x2,
        
        /// <remarks/>
        bool3x3,
        
        /// <remarks/>
        bool3x4,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        bool4x1,
        
        /// <remarks/>
        bool4x2,
        
        /// <remarks/>
        bool4x3,
        
        /// <remarks/>
        bool4x4,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @fixed,
        
        /// <remarks/>
        fixed1,
        
        /// <remarks/>
        fixed1x1,
        
        /// <remarks/>
        fixed1x2,
        
        /// <remarks/>
        fixed1x3,
        
        /// <remarks/>
        fixed1x4,
        
        /// <remarks/>
        fixed2,
        
        /// <remarks/>
        fixed2x1,
        
        /// <remarks/>
        fixed2x2,
        
        /// <remarks/>
        fixed2x3,
        
        /// <remarks/>
        fixed2x4,
        
        /// <remarks/>
        fixed3,
        
        /// <remarks/>
        fixed3x1,
        
        /// <remarks/>
        fixed3x2,
        
        /// <remarks/>
        fixed3x3,
        
        /// <remarks/>
        fixed3x4,
        
        /// <remarks/>
        fixed4,
        
        /// <remarks/>
        fixed4x1,
        
        /// <remarks/>
        fixed4x2,
        
        /// <remarks/>
        fixed4x3,
        
        /// <remarks/>
        fixed4x4,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float1,
        
        /// <remarks/>
        float1x1,
        
        /// <remarks/>
        float1x2,
        
        /// <remarks/>
        float1x3,
        
        /// <remarks/>
        float1x4,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x1,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float2x3,
        
        /// <remarks/>
        float2x4,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x1,
        
        /// <remarks/>
        float3x2,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float3x4,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x1,
        
        /// <remarks/>
        float4x2,
        
        /// <remarks/>
        float4x3,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        half,
        
        /// <remarks/>
        half1,
        
        /// <remarks/>
        half1x1,
        
        /// <remarks/>
        half1x2,
        
        /// <remarks/>
        half1x3,
        
        /// <remarks/>
        half1x4,
        
        /// <remarks/>
        half2,
        
        /// <remarks/>
        half2x1,
        
        /// <remarks/>
        half2x2,
        
        /// <remarks/>
        half2x3,
        
        /// <remarks/>
        half2x4,
        
        /// <remarks/>
        half3,
        
        /// <remarks/>
        half3x1,
        
        /// <remarks/>
        half3x2,
        
        /// <remarks/>
        half3x3,
        
        /// <remarks/>
        half3x4,
        
        /// <remarks/>
        half4,
        
        /// <remarks/>
        half4x1,
        
        /// <remarks/>
        half4x2,
        
        /// <remarks/>
        half4x3,
        
        /// <remarks/>
        half4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int1,
        
        /// <remarks/>
        int1x1,
        
        /// <remarks/>
        int1x2,
        
        /// <remarks/>
        int1x3,
        
        /// <remarks/>
        int1x4,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int2x1,
        
        /// <remarks/>
        int2x2,
        
        /// <remarks/>
        int2x3,
        
        /// <remarks/>
        int2x4,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int3x1,
        
        /// <remarks/>
        int3x2,
        
        /// <remarks/>
        int3x3,
        
        /// <remarks/>
        int3x4,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        int4x1,
        
        /// <remarks/>
        int4x2,
        
        /// <remarks/>
        int4x3,
        
        /// <remarks/>
        int4x4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        @string,
        
        /// <remarks/>
        surface,
        
        /// <remarks/>
        usertype,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemsChoiceType5 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool1,
        
        /// <remarks/>
        bool1x1,
        
        /// <remarks/>
        bool1x2,
        
        /// <remarks/>
        bool1x3,
        
        /// <remarks/>
        bool1x4,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool2x1,
        
        /// <remarks/>
        bool2x2,
        
        /// <remarks/>
        bool2x3,
        
        /// <remarks/>
        bool2x4,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool3x1,
        
        /// <remarks/>
        bool3x2,
        
        /// <remarks/>
        bool3x3,
        
        /// <remarks/>
        bool3x4,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        bool4x1,
        
        /// <remarks/>
        bool4x2,
        
        /// <remarks/>
        bool4x3,
        
        /// <remarks/>
        bool4x4,
        
        /// <remarks/>
        connect_param,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @fixed,
        
        /// <remarks/>
        fixed1,
        
        /// <remarks/>
        fixed1x1,
        
        /// <remarks/>
        fixed1x2,
        
        /// <remarks/>
        fixed1x3,
        
        /// <remarks/>
        fixed1x4,
        
        /// <remarks/>
        fixed2,
        
        /// <remarks/>
        fixed2x1,
        
        /// <remarks/>
        fixed2x2,
        
        /// <remarks/>
        fixed2x3,
        
        /// <remarks/>
        fixed2x4,
        
        /// <remarks/>
        fixed3,
        
        /// <remarks/>
        fixed3x1,
        
        /// <remarks/>
        fixed3x2,
        
        /// <remarks/>
        fixed3x3,
        
        /// <remarks/>
        fixed3x4,
        
        /// <remarks/>
        fixed4,
        
        /// <remarks/>
        fixed4x1,
        
        /// <remarks/>
        fixed4x2,
        
        /// <remarks/>
        fixed4x3,
        
        /// <remarks/>
        fixed4x4,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float1,
        
        /// <remarks/>
        float1x1,
        
        /// <remarks/>
        float1x2,
        
        /// <remarks/>
        float1x3,
        
        /// <remarks/>
        float1x4,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x1,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float2x3,
        
        /// <remarks/>
        float2x4,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x1,
        
        /// <remarks/>
        float3x2,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float3x4,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x1,
        
        /// <remarks/>
        float4x2,
        
        /// <remarks/>
        float4x3,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        half,
        
        /// <remarks/>
        half1,
        
        /// <remarks/>
        half1x1,
        
        /// <remarks/>
        half1x2,
        
        /// <remarks/>
        half1x3,
        
        /// <remarks/>
        half1x4,
        
        /// <remarks/>
        half2,
        
        /// <remarks/>
        half2x1,
        
        /// <remarks/>
        half2x2,
        
        /// <remarks/>
        half2x3,
        
        /// <remarks/>
        half2x4,
        
        /// <remarks/>
        half3,
        
        /// <remarks/>
        half3x1,
        
        /// <remarks/>
        half3x2,
        
        /// <remarks/>
        half3x3,
        
        /// <remarks/>
        half3x4,
        
        /// <remarks/>
        half4,
        
        /// <remarks/>
        half4x1,
        
        /// <remarks/>
        half4x2,
        
        /// <remarks/>
        half4x3,
        
        /// <remarks/>
        half4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int1,
        
        /// <remarks/>
        int1x1,
        
        /// <remarks/>
        int1x2,
        
        /// <remarks/>
        int1x3,
        
        /// <remarks/>
        int1x4,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int2x1,
        
        /// <remarks/>
        int2x2,
        
        /// <remarks/>
        int2x3,
        
        /// <remarks/>
        int2x4,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int3x1,
        
        /// <remarks/>
        int3x2,
        
        /// <remarks/>
        int3x3,
        
        /// <remarks/>
        int3x4,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        int4x1,
        
        /// <remarks/>
        int4x2,
        
        /// <remarks/>
        int4x3,
        
        /// <remarks/>
        int4x4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        setparam,
        
        /// <remarks/>
        @string,
        
        /// <remarks/>
        surface,
        
        /// <remarks/>
        usertype,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema", IncludeInSchema=false)]
    public enum ItemsChoiceType6 {
        
        /// <remarks/>
        array,
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        bool1,
        
        /// <remarks/>
        bool1x1,
        
        /// <remarks/>
        bool1x2,
        
        /// <remarks/>
        bool1x3,
        
        /// <remarks/>
        bool1x4,
        
        /// <remarks/>
        bool2,
        
        /// <remarks/>
        bool2x1,
        
        /// <remarks/>
        bool2x2,
        
        /// <remarks/>
        bool2x3,
        
        /// <remarks/>
        bool2x4,
        
        /// <remarks/>
        bool3,
        
        /// <remarks/>
        bool3x1,
        
        /// <remarks/>
        bool3x2,
        
        /// <remarks/>
        bool3x3,
        
        /// <remarks/>
        bool3x4,
        
        /// <remarks/>
        bool4,
        
        /// <remarks/>
        bool4x1,
        
        /// <remarks/>
        bool4x2,
        
        /// <remarks/>
        bool4x3,
        
        /// <remarks/>
        bool4x4,
        
        /// <remarks/>
        connect_param,
        
        /// <remarks/>
        @enum,
        
        /// <remarks/>
        @fixed,
        
        /// <remarks/>
        fixed1,
        
        /// <remarks/>
        fixed1x1,
        
        /// <remarks/>
        fixed1x2,
        
        /// <remarks/>
        fixed1x3,
        
        /// <remarks/>
        fixed1x4,
        
        /// <remarks/>
        fixed2,
        
        /// <remarks/>
        fixed2x1,
        
        /// <remarks/>
        fixed2x2,
        
        /// <remarks/>
        fixed2x3,
        
        /// <remarks/>
        fixed2x4,
        
        /// <remarks/>
        fixed3,
        
        /// <remarks/>
        fixed3x1,
        
        /// <remarks/>
        fixed3x2,
        
        /// <remarks/>
        fixed3x3,
        
        /// <remarks/>
        fixed3x4,
        
        /// <remarks/>
        fixed4,
        
        /// <remarks/>
        fixed4x1,
        
        /// <remarks/>
        fixed4x2,
        
        /// <remarks/>
        fixed4x3,
        
        /// <remarks/>
        fixed4x4,
        
        /// <remarks/>
        @float,
        
        /// <remarks/>
        float1,
        
        /// <remarks/>
        float1x1,
        
        /// <remarks/>
        float1x2,
        
        /// <remarks/>
        float1x3,
        
        /// <remarks/>
        float1x4,
        
        /// <remarks/>
        float2,
        
        /// <remarks/>
        float2x1,
        
        /// <remarks/>
        float2x2,
        
        /// <remarks/>
        float2x3,
        
        /// <remarks/>
        float2x4,
        
        /// <remarks/>
        float3,
        
        /// <remarks/>
        float3x1,
        
        /// <remarks/>
        float3x2,
        
        /// <remarks/>
        float3x3,
        
        /// <remarks/>
        float3x4,
        
        /// <remarks/>
        float4,
        
        /// <remarks/>
        float4x1,
        
        /// <remarks/>
        float4x2,
        
        /// <remarks/>
        float4x3,
        
        /// <remarks/>
        float4x4,
        
        /// <remarks/>
        half,
        
        /// <remarks/>
        half1,
        
        /// <remarks/>
        half1x1,
        
        /// <remarks/>
        half1x2,
        
        /// <remarks/>
        half1x3,
        
        /// <remarks/>
        half1x4,
        
        /// <remarks/>
        half2,
        
        /// <remarks/>
        half2x1,
        
        /// <remarks/>
        half2x2,
        
        /// <remarks/>
        half2x3,
        
        /// <remarks/>
        half2x4,
        
        /// <remarks/>
        half3,
        
        /// <remarks/>
        half3x1,
        
        /// <remarks/>
        half3x2,
        
        /// <remarks/>
        half3x3,
        
        /// <remarks/>
        half3x4,
        
        /// <remarks/>
        half4,
        
        /// <remarks/>
        half4x1,
        
        /// <remarks/>
        half4x2,
        
        /// <remarks/>
        half4x3,
        
        /// <remarks/>
        half4x4,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        int1,
        
        /// <remarks/>
        int1x1,
        
        /// <remarks/>
        int1x2,
        
        /// <remarks/>
        int1x3,
        
        /// <remarks/>
        int1x4,
        
        /// <remarks/>
        int2,
        
        /// <remarks/>
        int2x1,
        
        /// <remarks/>
        int2x2,
        
        /// <remarks/>
        int2x3,
        
        /// <remarks/>
        int2x4,
        
        /// <remarks/>
        int3,
        
        /// <remarks/>
        int3x1,
        
        /// <remarks/>
        int3x2,
        
        /// <remarks/>
        int3x3,
        
        /// <remarks/>
        int3x4,
        
        /// <remarks/>
        int4,
        
        /// <remarks/>
        int4x1,
        
        /// <remarks/>
        int4x2,
        
        /// <remarks/>
        int4x3,
        
        /// <remarks/>
        int4x4,
        
        /// <remarks/>
        sampler1D,
        
        /// <remarks/>
        sampler2D,
        
        /// <remarks/>
        sampler3D,
        
        /// <remarks/>
        samplerCUBE,
        
        /// <remarks/>
        samplerDEPTH,
        
        /// <remarks/>
        samplerRECT,
        
        /// <remarks/>
        @string,
        
        /// <remarks/>
        surface,
        
        /// <remarks/>
        usertype,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public enum fx_modifier_enum_common {
        
        /// <remarks/>
        CONST,
        
        /// <remarks/>
        UNIFORM,
        
        /// <remarks/>
        VARYING,
        
        /// <remarks/>
        STATIC,
        
        /// <remarks/>
        VOLATILE,
        
        /// <remarks/>
        EXTERN,
        
        /// <remarks/>
        SHARED,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public enum fx_sampler_filter_common {
        
        /// <remarks/>
        NONE,
        
        /// <remarks/>
        NEAREST,
        
        /// <remarks/>
        LINEAR,
        
        /// <remarks/>
        NEAREST_MIPMAP_NEAREST,
        
        /// <remarks/>
        LINEAR_MIPMAP_NEAREST,
        
        /// <remarks/>
        NEAREST_MIPMAP_LINEAR,
        
        /// <remarks/>
        LINEAR_MIPMAP_LINEAR,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.collada.org/2005/11/COLLADASchema")]
    public enum gles_sampler_wrap {
        
        /// <remarks/>
        REPEAT,
        
        /// <remarks/>
        CLAMP,
        
        /// <remarks/>
        CLAMP_TO_EDGE,
        
        /// <remarks/>
        MIRRORED_REPEAT,
    }
}
