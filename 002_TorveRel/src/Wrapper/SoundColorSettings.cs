/*
 * Groups four beep and four LED settings; sequential default layout makes field order part of the
 * native exchange.
 */
namespace TorveRel.Wrapper
{
    public struct SoundColorSettings
    {
        public CfgBeep HfBeep;
        public CfgBeep LfBeep;
        public CfgBeep PowerOnBeep;
        public CfgBeep RejectBeep;

        public CfgColor HfLed;
        public CfgColor Lfled;
        public CfgColor PowerOnLed;
        public CfgColor RejectLed;
    }
}
