namespace ECGProInterface
{
    /// <summary>
    /// The examinations ECGpro knows (their names in ECGPro's indexECGNames).
    /// </summary>
    public enum ECGTypeEnum
    {
        Resting12,
        HolterRR,
        HolterECG,
        RestingEmergencyECG,
        RhythmEmergencyECG,
        Resting6,
        Nehb,
        Frank,
        Rhythm12,
        Rhythm6,
        BicycleStressTestStandard,
        TreadmillStressTestStandard,
        RestingDorsal,
        RestingRightPrecordial,
        RhythmDorsal,
        RhythmRightPrecordial,
        RhythmNehb,
        BicycleStressTestDorsal,
        BicycleStressTestRightPrecordial,
        ImportedTest,
        FukudaDenshi12LeadRestingECGExamination,
        FukudaDenshiArrhytmiaECG,
        FukudaDenshiRhythmECG,
        FukudaDenshiPostLoadExamination,
    }

    /// <summary>
    /// The GDT device codes (field 8402) of the examinations ECGpro is asked for; the name is the
    /// code.
    /// </summary>
    public enum ECGCodeEnum
    {
        EKG01,
        EKG04,
        BDM01,
    }
}
