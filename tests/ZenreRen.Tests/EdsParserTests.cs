/*
 * Loads the EDS embedded under the resource name ZenreRen.eds.AHM36_I_CO.eds and checks the values
 * the parser derives from it and its lookup rules.
 */
using ZenreRen.Services;

namespace ZenreRen.Tests;

public class EdsParserTests
{
    private readonly EdsParser _eds = new("ZenreRen.eds.AHM36_I_CO.eds");

    [Fact]
    public void Shipped_eds_gives_tpdo1_position_mapping_scale_and_bitrate_codes()
    {
        Assert.Equal(0x180u, _eds.GetTpdo1BaseCobId());
        Assert.True(_eds.IsPositionMappedToTpdo1());
        // 230 mm over 16384 counts, about 0.01404 mm per count.
        Assert.Equal(230.0 / 16384, _eds.GetPositionScale());
        // Dictionary equality also fails on extra keys, so exactly codes 0 to 7 may be enabled.
        Assert.Equal(new Dictionary<byte, int>
        {
            [0] = 1000000, [1] = 800000, [2] = 500000, [3] = 250000,
            [4] = 125000, [5] = 100000, [6] = 50000, [7] = 20000
        }, _eds.GetBaudrateMap());
    }

    [Fact]
    public void Lookups_ignore_case_and_a_missing_key_or_section_gives_an_empty_string()
    {
        // Section and key are both given in a different case than the expected lookup form.
        Assert.Equal("0x60040020", _eds.GetValue("1A00SUB1", "DEFAULTVALUE"));
        Assert.Equal("1", _eds.GetValue("DeviceInfo", "BaudRate_1000"));
        Assert.Equal(string.Empty, _eds.GetValue("DeviceInfo", "NoSuchKey"));
        Assert.Equal(string.Empty, _eds.GetValue("9999", "DefaultValue"));
    }

    [Fact]
    public void Missing_eds_resource_throws()
    {
        // A resource name that does not resolve fails in the constructor, not at the first lookup.
        Assert.Throws<FileNotFoundException>(() => new EdsParser("ZenreRen.eds.missing.eds"));
    }
}
