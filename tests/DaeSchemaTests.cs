using System.IO;
using System.Xml.Serialization;
using TriLibCore.DAE.Schema;
using Xunit;

namespace Tests
{
    public class DaeSchemaTests
    {
        private const string Ns = "http://www.collada.org/2005/11/COLLADASchema";

        /// <summary>
        /// The root override names the element and puts it in the COLLADA namespace, so a schema
        /// type can be read and written on its own as a top-level element.
        /// </summary>
        private static XmlSerializer Serializer<T>(string root) =>
            new XmlSerializer(typeof(T), new XmlRootAttribute(root) { Namespace = Ns });

        /// <summary>
        /// The XML must declare Ns on its root element, or the root will not match and Deserialize
        /// throws an InvalidOperationException.
        /// </summary>
        private static T Read<T>(string root, string xml) =>
            (T)Serializer<T>(root).Deserialize(new StringReader(xml));

        private static string Write<T>(string root, T value)
        {
            // A StringWriter makes the XML declaration say utf-16. The tests only search for
            // element text, so the declaration does not matter.
            var writer = new StringWriter();
            Serializer<T>(root).Serialize(writer, value);
            return writer.ToString();
        }

        // The job: read a COLLADA FX <newparam> and write it back.
        // Note: Schema.cs maps <float3> to a single System.Single, so only one component is readable.
        [Fact]
        public void GlslNewparamWithFloat3_RoundTrips()
        {
            var param = Read<glsl_newparam>("newparam",
                "<newparam xmlns='" + Ns + "' sid='lightDir'><semantic>LIGHTDIR</semantic><float3>0.5</float3></newparam>");

            Assert.Equal("lightDir", param.sid);
            Assert.Equal(ItemChoiceType.float3, param.ItemElementName);
            Assert.Equal(0.5f, (float)param.Item);

            var xml = Write("newparam", param);
            Assert.Contains("<float3>0.5</float3>", xml);
            Assert.Contains("<semantic>LIGHTDIR</semantic>", xml);
        }

        // Rule: a choice value is written under the element name recorded in ItemElementName, and read back under it.
        [Fact]
        public void ChoiceItem_IsWrittenUnderItemElementName()
        {
            var param = new cg_setparam { @ref = "World", Item = 2.5f, ItemElementName = ItemChoiceType3.float4x4 };
            Assert.Contains("<float4x4>2.5</float4x4>", Write("setparam", param));

            param.ItemElementName = ItemChoiceType3.float2;
            var xml = Write("setparam", param);
            Assert.Contains("<float2>2.5</float2>", xml);
            // The old name must be gone, so the element name is taken from ItemElementName at
            // write time, not when Item is set.
            Assert.DoesNotContain("float4x4", xml);
            Assert.Equal(ItemChoiceType3.float2, Read<cg_setparam>("setparam", xml).ItemElementName);
        }

        // Rule: an element left out keeps its DefaultValue on reading, and a default value is not written.
        [Fact]
        public void GlesSamplerState_OmittedElementsKeepDefaults()
        {
            var state = Read<gles_sampler_state>("sampler_state",
                "<sampler_state xmlns='" + Ns + "'><wrap_s>CLAMP_TO_EDGE</wrap_s><minfilter>LINEAR</minfilter></sampler_state>");

            Assert.Equal(gles_sampler_wrap.CLAMP_TO_EDGE, state.wrap_s);
            // The input has no wrap_t, magfilter or mipmap_maxlevel, so these asserts read the
            // declared defaults.
            Assert.Equal(gles_sampler_wrap.REPEAT, state.wrap_t);
            Assert.Equal(fx_sampler_filter_common.LINEAR, state.minfilter);
            Assert.Equal(fx_sampler_filter_common.NONE, state.magfilter);
            Assert.Equal((byte)255, state.mipmap_maxlevel);

            var xml = Write("sampler_state", state);
            Assert.Contains("<wrap_s>CLAMP_TO_EDGE</wrap_s>", xml);
            // XmlSerializer skips a member whose value equals its DefaultValue, so wrap_t and
            // magfilter are not written back.
            Assert.DoesNotContain("wrap_t", xml);
            Assert.DoesNotContain("magfilter", xml);
        }
    }
}
