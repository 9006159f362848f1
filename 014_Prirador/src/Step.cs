/// <summary>
/// Seventeen consecutive steps, 0 to 16, stored in a single byte each.
/// </summary>
internal enum Step : byte
{
    Step0,
    Step1,
    Step2,
    Step3,
    Step4 = 4,
    Step5 = 5,
    Step6 = 6,
    Step7 = 7,
    Step8 = 8,
    Step9 = 9,
    Step10 = 10,
    Step11 = 11,
    Step12 = 12,
    Step13 = 13,
    Step14 = 14,
    Step15 = 15,
    Step16 = 16
}
