/*
 * Plain enumerations for acquisition mode, shutter mode, temperature state, pixel format and
 * colour channel. They hold no logic, only the integer values shown, and those values are what
 * casts to and from int keep.
 */
namespace BaslerManager.Enums
{
    /// <summary>
    /// This enum and the next two each end with NotAvailable = 3 after three named states, so every
    /// value from 0 to 3 is defined in each.
    /// </summary>
    public enum AcquisitionMode
    {
        Continuous = 0,
        SingleFrame = 1,
        MultiFrame = 2,
        NotAvailable = 3
    }

    public enum ShutterMode
    {
        Global = 0,
        GlobalResetRelease = 1,
        Rolling = 2,
        NotAvailable = 3
    }

    public enum TemperatureState
    {
        Ok = 0,
        Error = 1,
        Critical = 2,
        NotAvailable = 3
    }

    #region PixelTypesCollection
    /// <summary>
    /// Members are listed in ascending order of value. The pixel type crosses an int-typed
    /// interface as these raw numbers, so changing a value changes which format that int maps to.
    /// An int with no named member still parses through Enum.TryParse of its digits.
    /// </summary>
    public enum BaslerPixelType
    {
        Mono1packed = -2130640884,
        Mono2packed = -2130575347,
        Mono4packed = -2130444274,
        Double = -2127560448,
        /// <summary>
        /// Casting -1 from an int gives this member.
        /// </summary>
        Undefined = -1,
        Mono8 = 17301505,
        Mono8signed = 17301506,
        BayerGR8 = 17301512,
        BayerRG8 = 17301513,
        BayerGB8 = 17301514,
        BayerBG8 = 17301515,
        Mono10p = 17432646,
        BayerBG10pp = 17432658,
        BayerGB10pp = 17432660,
        BayerGR10pp = 17432662,
        BayerRG10pp = 17432664,
        Mono10packed = 17563652,
        Mono12packed = 17563654,
        BayerGR12Packed = 17563690,
        BayerRG12Packed = 17563691,
        BayerGB12Packed = 17563692,
        BayerBG12Packed = 17563693,
        Mono12p = 17563719,
        BayerBG12p = 17563731,
        BayerGB12p = 17563733,
        BayerGR12p = 17563735,
        BayerRG12p = 17563737,
        Mono10 = 17825795,
        Mono12 = 17825797,
        Mono16 = 17825799,
        BayerGR10 = 17825804,
        BayerRG10 = 17825805,
        BayerGB10 = 17825806,
        BayerBG10 = 17825807,
        BayerGR12 = 17825808,
        BayerRG12 = 17825809,
        BayerGB12 = 17825810,
        BayerBG12 = 17825811,
        BayerGR16 = 17825838,
        BayerRG16 = 17825839,
        BayerGB16 = 17825840,
        BayerBG16 = 17825841,
        YUV411packed = 34340894,
        YUV422packed = 34603039,
        YUV422_YUYV_Packed = 34603058,
        /// <summary>
        /// RGB8 and RGB8packed share one value, as do BGR8 and BGR8packed. ToString on such a value
        /// may return either name, and both names parse to the same value.
        /// </summary>
        RGB8 = 35127316,
        RGB8packed = 35127316,
        BGR8packed = 35127317,
        BGR8 = 35127317,
        YUV444packed = 35127328,
        RGB8planar = 35127329,
        RGBA8packed = 35651606,
        BGRA8packed = 35651607,
        BGR10V1packed = 35651612,
        BGR10V2packed = 35651613,
        RGB12V1packed = 35913780,
        RGB10packed = 36700184,
        BGR10packed = 36700185,
        RGB12packed = 36700186,
        BGR12packed = 36700187,
        RGB10planar = 36700194,
        RGB12planar = 36700195,
        RGB16planar = 36700196,
        RGB16packed = 36700211,
    }
    #endregion

    internal enum ColorChannel
    {
        /// <summary>
        /// All is 0, so a default-initialised ColorChannel means All.
        /// </summary>
        All = 0,
        Red = 1,
        Green = 2,
        Blue = 3
    }
}
