/*
 * Bundles one USB profile: formats for HF4, HF7 and LF, security, and sound/colour settings.
 */
using TorveRel.Wrapper;

namespace TorveRel.Configs
{
    public struct CfgUsbProfile
    {
        public CfgUsbFormat hf4Format;
        public CfgUsbFormat hf7Format;
        public CfgUsbFormat lfFormat;
        public CfgSecurity cfgSecurity;
        public SoundColorSettings soundColorSettings;
    }
}
