/*
 * Exposes a fixed set of graphics, display-channel and watermark policy values as typed, read-only
 * properties. Each property carries a PolicySetting attribute naming its path, value name, phase
 * and default, and its getter reads the value through the base class's FindSetting with a string
 * key. One process-wide instance is created once through Initialize and published in Settings.
 * Further instances can be bound to a session id, a session GUID, or explicit locking and caching
 * choices, and each of those constructors calls Init itself. The enums at the end define the
 * values that the enum-typed properties return.
 */
#define ACCESSOR_ONLY
#pragma warning disable 1591
namespace Obrotro.GroupPolicy.GpfxObjects
{
    using System;
    using Obrotro.GroupPolicy.Accessors;

    public class GraphicsAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Null until Initialize runs; the private setter means only Initialize in this class
        /// assigns it.
        /// </summary>
        public static GraphicsAccessors Settings { get; private set; }

        public static void Initialize()
        {
            // Delegates with preload false, so the shared instance keeps the base class's own
            // Caching value.
            GraphicsAccessors.Initialize(false);
        }
        public static void Initialize(bool preload)
        {
            // A second call throws rather than replacing the instance, so code already holding
            // Settings keeps the same object; a later call with preload true cannot switch an
            // existing instance to preloading either.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("GraphicsAccessors.Initialize called repeatedly");
            }

            // The parameterless constructor does not call Init, so the call below is the only Init
            // for the shared instance, and it comes after the caching choice has been made.
            Settings = new GraphicsAccessors();
            if (preload)
            {
                // Caching is assigned before Init, the same order the explicit locking-and-caching
                // constructor uses.
                Settings.Caching = CacheSetting.Preload;
            }
            Settings.Init();
        }

        /// <summary>
        /// instance using the GraphicsAccessors from a particular session ID
        /// </summary>
        public GraphicsAccessors(int sessionId)
        {
            // The session id is stored before Init, so it is already set when Init runs.
            this.ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// instance using the GraphicsAccessors from a particular session GUID
        /// </summary>
        public GraphicsAccessors(Guid sessionKey)
        {
            // Same order as the session-id constructor: the key is stored first, then Init runs.
            this.ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// instance using explicit LockSetting and CacheSetting (for testing)
        /// </summary>
        public GraphicsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both settings are assigned before Init, so Init runs with them already in place.
            this.Locking = locking;
            this.Caching = caching;
            Init();
        }

        /// <summary>
        /// instance for default setting store of current session
        /// </summary>
        private GraphicsAccessors()
        {
        }


        /// <summary>
        /// Enum-typed getters return the FindSetting result directly, with no check that it is a
        /// named member. The declared default here is LOSSY_COMPRESSION_MEDIUM, value 2.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "LossyCompressionLevel", Default = EnumLossy.LOSSY_COMPRESSION_MEDIUM)]
        public EnumLossy LossyCompressionLevel { get { return FindSetting<EnumLossy>("LossyCompressionLevel"); } }


        /// <summary>
        /// The default 2147483647 is int.MaxValue, the largest int, and the value is returned
        /// unchanged.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "LossyCompressionThreshold", Default = 2147483647)]
        public int LossyCompressionThreshold { get { return FindSetting<int>("LossyCompressionThreshold"); } }


        /// <summary>
        /// Boolean settings are read as an int and turned into a bool by comparing with zero, so 1
        /// or -1 gives true and only 0 gives false.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "MovingImageCompressionConfiguration", Default = true)]
        public bool MovingImageCompressionConfiguration { get { return 0 != FindSetting<int>("MovingImageCompressionConfiguration"); } }


        /// <summary>
        /// Integer settings are returned as stored, with no range check here, so zero or negative
        /// values reach callers unchanged.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "TargetedMinimumFramesPerSecond", Default = 10)]
        public int TargetedMinimumFramesPerSecond { get { return FindSetting<int>("TargetedMinimumFramesPerSecond"); } }


        /// <summary>
        /// The declared default NORMAL has the numeric value 0.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "MinimumAdaptiveDisplayJpegQuality", Default = EnumAdaptiveDisplayJpegQuality.NORMAL)]
        public EnumAdaptiveDisplayJpegQuality MinimumAdaptiveDisplayJpegQuality { get { return FindSetting<EnumAdaptiveDisplayJpegQuality>("MinimumAdaptiveDisplayJpegQuality"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "ProgressiveCompressionThreshold", Default = 2147483647)]
        public int ProgressiveCompressionThreshold { get { return FindSetting<int>("ProgressiveCompressionThreshold"); } }


        /// <summary>
        /// The declared default NONE is 0, the only member below 2 in that enum.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "ProgressiveCompressionLevel", Default = EnumProgressiveCompressionLevel.NONE)]
        public EnumProgressiveCompressionLevel ProgressiveCompressionLevel { get { return FindSetting<EnumProgressiveCompressionLevel>("ProgressiveCompressionLevel"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "EnableHeavyweightCompression", Default = false)]
        public bool EnableHeavyweightCompression { get { return 0 != FindSetting<int>("EnableHeavyweightCompression"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "TWAINCompressionLevel", Default = EnumTWAINCompressionLevel.MEDIUM)]
        public EnumTWAINCompressionLevel TWAINCompressionLevel { get { return FindSetting<EnumTWAINCompressionLevel>("TWAINCompressionLevel"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "TWAINRedirectionEnable", Default = true)]
        public bool TWAINRedirectionEnable { get { return 0 != FindSetting<int>("TWAINRedirectionEnable"); } }


        /// <summary>
        /// This and several settings below use the PreRelationshipUpdate phase, while most of the
        /// others use PostRelationshipUpdate.
        /// </summary>
        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "AllowQueueandToss", Default = true)]
        public bool AllowQueueandToss { get { return 0 != FindSetting<int>("AllowQueueandToss"); } }


        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "AllowImageCaching", Default = true)]
        public bool AllowImageCaching { get { return 0 != FindSetting<int>("AllowImageCaching"); } }


        /// <summary>
        /// The value is returned as a raw int; no unit conversion or scaling happens here.
        /// </summary>
        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "MaxDisplayMemory", Default = 65536)]
        public int MaxDisplayMemory { get { return FindSetting<int>("MaxDisplayMemory"); } }


        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "DisplayDegradePolicy", Default = EnumDisplayDegrade.DEGRADE_COLOR_DEPTH_FIRST)]
        public EnumDisplayDegrade DisplayDegradePolicy { get { return FindSetting<EnumDisplayDegrade>("DisplayDegradePolicy"); } }


        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "DisplayDegradeNotifyUser", Default = false)]
        public bool DisplayDegradeNotifyUser { get { return 0 != FindSetting<int>("DisplayDegradeNotifyUser"); } }


        /// <summary>
        /// The declared default is SPEEDFLASH_LOWBW (2), not the zero member SPEEDFLASH_OFF.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "AllowSpeedFlash", Default = EnumSpeedFlash.SPEEDFLASH_LOWBW)]
        public EnumSpeedFlash AllowSpeedFlash { get { return FindSetting<EnumSpeedFlash>("AllowSpeedFlash"); } }


        /// <summary>
        /// The default 3000000 is returned as a raw int, with no scaling here.
        /// </summary>
        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "PersistentCache", Default = 3000000)]
        public int PersistentCache { get { return FindSetting<int>("PersistentCache"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "FramesPerSecond", Default = 30)]
        public int FramesPerSecond { get { return FindSetting<int>("FramesPerSecond"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "VisualQuality", Default = EnumVisualQuality.Medium)]
        public EnumVisualQuality VisualQuality { get { return FindSetting<EnumVisualQuality>("VisualQuality"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "ExtraColorCompressionThreshold", Default = 8192)]
        public int ExtraColorCompressionThreshold { get { return FindSetting<int>("ExtraColorCompressionThreshold"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "ExtraColorCompression", Default = false)]
        public bool ExtraColorCompression { get { return 0 != FindSetting<int>("ExtraColorCompression"); } }


        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "EnableDynamicPreview", Default = true)]
        public bool EnableDynamicPreview { get { return 0 != FindSetting<int>("EnableDynamicPreview"); } }


        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "GraphicsPolicies", Value = "LegacyGraphicsMode", Default = false)]
        public bool LegacyGraphicsMode { get { return 0 != FindSetting<int>("LegacyGraphicsMode"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "AllowVisuallyLosslessCompression", Default = false)]
        public bool AllowVisuallyLosslessCompression { get { return 0 != FindSetting<int>("AllowVisuallyLosslessCompression"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "FramehawkPolicies", Value = "EnableFramehawkDisplayChannel", Default = false)]
        public bool EnableFramehawkDisplayChannel { get { return 0 != FindSetting<int>("EnableFramehawkDisplayChannel"); } }


        /// <summary>
        /// The range is returned as the raw string, for example the default "3224,3324" with two
        /// numbers joined by a comma; nothing here splits or validates it.
        /// </summary>
        [PolicySetting(Phase = Phase.PreRelationshipUpdate, Path = "FramehawkPolicies", Value = "FramehawkDisplayChannelPortRange", Default = "3224,3324")]
        public string FramehawkDisplayChannelPortRange { get { return FindSetting<string>("FramehawkDisplayChannelPortRange"); } }


        /// <summary>
        /// The key passed to FindSetting is the property name "UseVideoCodecForCompression", while
        /// the attribute's Value is "VideoCodec". Keep this difference in mind when renaming either
        /// one.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "VideoCodec", Default = EnumVideoCodecUsage.UseVideoCodecIfPreferred)]
        public EnumVideoCodecUsage UseVideoCodecForCompression { get { return FindSetting<EnumVideoCodecUsage>("UseVideoCodecForCompression"); } }


        /// <summary>
        /// Here too the FindSetting key is the property name, not the attribute Value
        /// "PreferredColorDepth". The declared default ColorDepth24Bit has the value 1.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "PreferredColorDepth", Default = EnumPreferredColorDepth.ColorDepth24Bit)]
        public EnumPreferredColorDepth PreferredColorDepthForSimpleGraphics { get { return FindSetting<EnumPreferredColorDepth>("PreferredColorDepthForSimpleGraphics"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "UseHardwareEncodingForVideoCodec", Default = true)]
        public bool UseHardwareEncodingForVideoCodec { get { return 0 != FindSetting<int>("UseHardwareEncodingForVideoCodec"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "OptimizeFor3dWorkload", Default = false)]
        public bool OptimizeFor3dWorkload { get { return 0 != FindSetting<int>("OptimizeFor3dWorkload"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "DisplayLosslessIndicator", Default = false)]
        public bool DisplayLosslessIndicator { get { return 0 != FindSetting<int>("DisplayLosslessIndicator"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "EnableSessionWatermark", Default = false)]
        public bool EnableSessionWatermark { get { return 0 != FindSetting<int>("EnableSessionWatermark"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "WatermarkStyle", Default = EnumWatermarkStyle.StyleMultiple)]
        public EnumWatermarkStyle WatermarkStyle { get { return FindSetting<EnumWatermarkStyle>("WatermarkStyle"); } }


        /// <summary>
        /// The watermark "Include" getters pass keys with a "Watermark" prefix, while their
        /// attribute Values have no prefix, for example "IncludeLogonUsername".
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "IncludeLogonUsername", Default = true)]
        public bool WatermarkIncludeLogonUsername { get { return 0 != FindSetting<int>("WatermarkIncludeLogonUsername"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "IncludeVDAHostname", Default = true)]
        public bool WatermarkIncludeVDAHostName { get { return 0 != FindSetting<int>("WatermarkIncludeVDAHostName"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "IncludeVDAIPAddress", Default = false)]
        public bool WatermarkIncludeVDAIPAddress { get { return 0 != FindSetting<int>("WatermarkIncludeVDAIPAddress"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "IncludeClientIPAddress", Default = false)]
        public bool WatermarkIncludeClientIPAddress { get { return 0 != FindSetting<int>("WatermarkIncludeClientIPAddress"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "IncludeConnectTime", Default = false)]
        public bool WatermarkIncludeConnectTime { get { return 0 != FindSetting<int>("WatermarkIncludeConnectTime"); } }


        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "WatermarkCustomText", Default = "")]
        public string WatermarkCustomText { get { return FindSetting<string>("WatermarkCustomText"); } }


        /// <summary>
        /// The default 17 is returned as a raw int, with no conversion here.
        /// </summary>
        [PolicySetting(Phase = Phase.PostRelationshipUpdate, Path = "GraphicsPolicies", Value = "WatermarkTransparency", Default = 17)]
        public int WatermarkTransparency { get { return FindSetting<int>("WatermarkTransparency"); } }


    }

    /// <summary>
    /// The numeric values do not follow quality order: NORMAL 0, HIGH 1, LOW 2, ULTRAHIGH 3,
    /// VERYHIGH 4. Comparing with &lt; or &gt; does not rank quality, since LOW (2) is greater than
    /// HIGH (1).
    /// </summary>
    public enum EnumAdaptiveDisplayJpegQuality
    {
        ULTRAHIGH = 3,
        VERYHIGH = 4,
        HIGH = 1,
        NORMAL = 0,
        LOW = 2,
    }

    /// <summary>
    /// Only two values are named; any other stored integer still casts to this type without error.
    /// </summary>
    public enum EnumDisplayDegrade
    {
        DEGRADE_COLOR_DEPTH_FIRST = 0,
        DEGRADE_RESOLUTION_FIRST = 1,
    }

    /// <summary>
    /// Unlike the JPEG quality enum, these values rise with the level, from NONE 0 to HIGH 3, so
    /// numeric comparison matches their order.
    /// </summary>
    public enum EnumLossy
    {
        LOSSY_COMPRESSION_NONE = 0,
        LOSSY_COMPRESSION_LOW = 1,
        LOSSY_COMPRESSION_MEDIUM = 2,
        LOSSY_COMPRESSION_HIGH = 3,
    }

    /// <summary>
    /// ColorDepth16Bit is 0, so default(EnumPreferredColorDepth) yields 16-bit, while the
    /// property's declared default is ColorDepth24Bit (1).
    /// </summary>
    public enum EnumPreferredColorDepth
    {
        ColorDepth24Bit = 1,
        ColorDepth16Bit = 0,
        ColorDepth8Bit = 2,
    }

    /// <summary>
    /// No member has the value 1, so a stored 1 casts to an unnamed value. The named levels run
    /// from ULTRAHIGH 2 up to LOW 6.
    /// </summary>
    public enum EnumProgressiveCompressionLevel
    {
        NONE = 0,
        ULTRAHIGH = 2,
        VERYHIGH = 3,
        HIGH = 4,
        MEDIUM = 5,
        LOW = 6,
    }

    /// <summary>
    /// The zero member is SPEEDFLASH_OFF, but the property's declared default is SPEEDFLASH_LOWBW
    /// (2).
    /// </summary>
    public enum EnumSpeedFlash
    {
        SPEEDFLASH_OFF = 0,
        SPEEDFLASH_ON = 1,
        SPEEDFLASH_LOWBW = 2,
    }

    /// <summary>
    /// The values rise with the level, from NONE 0 to HIGH 3.
    /// </summary>
    public enum EnumTWAINCompressionLevel
    {
        NONE = 0,
        LOW = 1,
        MEDIUM = 2,
        HIGH = 3,
    }

    /// <summary>
    /// The property's declared default, UseVideoCodecIfPreferred, is 2, not the zero member
    /// UseVideoCodecIfAvailable.
    /// </summary>
    public enum EnumVideoCodecUsage
    {
        UseVideoCodecIfAvailable = 0,
        DoNotUseVideoCodec = 1,
        UseVideoCodecIfPreferred = 2,
        ActivelyChangingRegions = 3,
    }

    /// <summary>
    /// Lossless is an alias with the same value, 0, as AlwaysLossless. Enum.ToString on 0 may print
    /// either name, so compare values, not names.
    /// </summary>
    public enum EnumVisualQuality
    {
        AlwaysLossless = 0,
        Lossless = AlwaysLossless,
        BuildToLossless = 1,
        High = 2,
        Medium = 3,
        Low = 4,
    }

    /// <summary>
    /// StyleMultiple is 0 and is also the property's declared default.
    /// </summary>
    public enum EnumWatermarkStyle
    {
        StyleMultiple = 0,
        StyleSingle = 1,
    }

}
#pragma warning restore 1591
