namespace SeggerManager.Helpers
{
    /// <summary>
    /// The number in each member name must equal its value in KHz, since Run reads the speed from
    /// the name; only defined members pass Run's check, and values such as 1334 and 2667 are used
    /// exactly as listed.
    /// </summary>
    public enum JTAGSpeed
    {
        /// <summary>
        /// 1 KHz
        /// </summary>
        Speed1KHz = 1,

        /// <summary>
        /// 5 KHz
        /// </summary>
        Speed5KHz = 5,

        /// <summary>
        /// 10 KHz
        /// </summary>
        Speed10KHz = 10,

        /// <summary>
        /// 20 KHz
        /// </summary>
        Speed20KHz = 20,

        /// <summary>
        /// 30 KHz
        /// </summary>
        Speed30KHz = 30,

        /// <summary>
        /// 50 KHz
        /// </summary>
        Speed50KHz = 50,

        /// <summary>
        /// 100 KHz
        /// </summary>
        Speed100KHz = 100,

        /// <summary>
        /// 200 KHz
        /// </summary>
        Speed200KHz = 200,

        /// <summary>
        /// 300 KHz
        /// </summary>
        Speed300KHz = 300,

        /// <summary>
        /// 400 KHz
        /// </summary>
        Speed400KHz = 400,

        /// <summary>
        /// 500 KHz
        /// </summary>
        Speed500KHz = 500,

        /// <summary>
        /// 600 KHz
        /// </summary>
        Speed600KHz = 600,

        /// <summary>
        /// 750 KHz
        /// </summary>
        Speed750KHz = 750,

        /// <summary>
        /// 900 KHz
        /// </summary>
        Speed900KHz = 900,

        /// <summary>
        /// 1000 KHz
        /// </summary>
        Speed1000KHz = 1000,

        /// <summary>
        /// 1334 KHz
        /// </summary>
        Speed1334KHz = 1334,

        /// <summary>
        /// 1600 KHz
        /// </summary>
        Speed1600KHz = 1600,

        /// <summary>
        /// 2000 KHz
        /// </summary>
        Speed2000KHz = 2000,

        /// <summary>
        /// 2667 KHz
        /// </summary>
        Speed2667KHz = 2667,

        /// <summary>
        /// 3200 KHz
        /// </summary>
        Speed3200KHz = 3200,

        /// <summary>
        /// 4000 KHz
        /// </summary>
        Speed4000KHz = 4000,

        /// <summary>
        /// 4800 KHz
        /// </summary>
        Speed4800KHz = 4800,

        /// <summary>
        /// 5334 KHz
        /// </summary>
        Speed5334KHz = 5334,

        /// <summary>
        /// 6000 KHz
        /// </summary>
        Speed6000KHz = 6000,

        /// <summary>
        /// 8000 KHz
        /// </summary>
        Speed8000KHz = 8000,

        /// <summary>
        /// 9600 KHz
        /// </summary>
        Speed9600KHz = 9600,

        /// <summary>
        /// 12000 KHz
        /// </summary>
        Speed12000KHz = 12000,

        /// <summary>
        /// 15000 KHz
        /// </summary>
        Speed15000KHz = 15000,

        /// <summary>
        /// 20000 KHz
        /// </summary>
        Speed20000KHz = 20000,

        /// <summary>
        /// 25000 KHz
        /// </summary>
        Speed25000KHz = 25000,

        /// <summary>
        /// 30000 KHz
        /// </summary>
        Speed30000KHz = 30000,

        /// <summary>
        /// 40000 KHz
        /// </summary>
        Speed40000KHz = 40000,

        /// <summary>
        /// 50000 KHz
        /// </summary>
        Speed50000KHz = 50000
    }
}
