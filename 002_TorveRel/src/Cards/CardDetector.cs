/*
 * Identifies the card in the reader field and hands out a worker for it. Detect switches the RF
 * field off, waits, connects, and parses the returned SAK and ATS into CardType, Uid and Ats,
 * disconnecting in a finally block. GetCardWorker calls Detect and builds a MasterCardWorker,
 * MifarePlusWorker or MifareClassicWorker around the detected Uid. SAK 0x00 and 0x20 need more
 * work: the first probes the card with raw commands, the second compares the ATS with reference
 * values. Uid carries over between calls, because Detect first tries to reconnect to the card it
 * found last time.
 */
using System.Threading;
using TorveRel.Wrapper;
using Util;
using static TorveRel.Wrapper.Commands;
using static TorveRel.Wrapper.Constants;

namespace TorveRel.Cards
{
    public class CardDetector
    {
        /// <summary>
        /// Only written for the master card, where it is true when AES authentication with the
        /// default master key succeeds; for every other card type it keeps the value from an
        /// earlier Detect.
        /// </summary>
        public bool IsEmpty { get; private set; }
        public byte[] Uid { get; private set; }
        public CardTypes CardType { get; private set; }

        /// <summary>
        /// Underscores in the enum name become spaces, e.g. MifareClassic_1K gives "MifareClassic
        /// 1K".
        /// </summary>
        public string CardName => CardType.ToString()
                                          .Replace('_', ' ');

        protected byte Sak { get; private set; }
        protected byte[] Ats { get; private set; }

        public CardDetector()
        { }

        /// <summary>
        /// Shared instance created by the nested holder class; the public constructor still allows
        /// separate instances with their own Uid state.
        /// </summary>
        public static CardDetector Instance => Nested.instance;

        /// <summary>
        /// Runs a fresh Detect, so the worker gets the Uid read in this call. When isMaster is
        /// false, any type outside MifarePlus..MifarePlus_SX, including NA, Cipurse and the
        /// Ultralight types, gets a MifareClassicWorker.
        /// </summary>
        public CardWorker GetCardWorker(bool isMaster = false)
        {
            var detectStatus = Detect();
            if (detectStatus != Status.Ok)
            {
                throw new ReaderException(ReaderErrors.CardNotFound);
            }

            //Process master card
            if (isMaster && CardTypes.ElroliaMasterCard == CardType)
            {
                return new MasterCardWorker(Uid);
            }

            // Relies on the enum declaring MifarePlus through MifarePlus_SX as one contiguous
            // range.
            var isMifarePlusCard = (CardType >= CardTypes.MifarePlus &&
                                    CardType <= CardTypes.MifarePlus_SX);
            //Return proper worker for intended card
            if (!isMaster)
            {
                return (isMifarePlusCard) ? (CardWorker)new MifarePlusWorker(Uid)
                                          : new MifareClassicWorker(Uid);
            }

            // Reached only when isMaster is true but the card is not the master card.
            throw new ReaderException(ReaderErrors.InvalidCardType);
        }

        public Status Detect()
        {
            try //disconnect cad on any exception
            {
                // Every detection begins with the RF field off and a 50 ms pause before
                // connecting; CardWorker repeats the same sequence before each read or write.
                RfcomSetRfOff();
                Thread.Sleep(50);
                Status status;
                CardInfo cardInfo;
                // The first try passes the Uid from the previous detection. If that fails, Uid is
                // cleared and the connect retried with null, so a UID from an earlier card never
                // survives a failed reconnect.
                status = CardConnect(out cardInfo, Uid);
                if (Status.Ok != status)
                {
                    Uid = null;
                    status = CardConnect(out cardInfo, Uid);
                }

                if (Status.Ok == status)
                {
                    // The master-card authentication needs the card still connected, so it runs
                    // here, before the finally block disconnects.
                    ParseCardInfo(cardInfo);
                    if (CardTypes.ElroliaMasterCard == CardType)
                    {
                        var authStatus = MifarePlusAuthAes(
                            0x4001,
                            Constants.MasterCardDefaultKey);
                        IsEmpty = (authStatus == Status.Ok);
                    }
                }

                return status;
            }
            finally
            {
                CardDisconnect();
            }
        }

        /// <summary>
        /// cardInfo.ats[0] is taken as the ATS length, with the ATS bytes following it; e.g. ats =
        /// {3, a, b, c, ...} gives Ats = {a, b, c}. Uid gets the first cardInfo.size bytes of
        /// cardInfo.uid.
        /// </summary>
        private void ParseCardInfo(in CardInfo cardInfo)
        {
            Sak = cardInfo.sak;
            Uid = new byte[cardInfo.size];
            Ats = new byte[cardInfo.ats[0]];
            System.Array.Copy(cardInfo.uid, Uid, cardInfo.size);
            System.Array.Copy(cardInfo.ats, 1, Ats,
                              0, cardInfo.ats[0]);
            switch (Sak)
            {
                case 0x00:
                    // SAK 0x00 alone does not tell the Ultralight variants apart, so the card is
                    // queried further.
                    CardType = DetectMifareUltraLight();
                    break;
                case 0x08:
                    CardType = CardTypes.MifareClassic_1K;
                    break;
                case 0x09:
                    CardType = CardTypes.MifareClassic_Mini;
                    break;
                case 0x18:
                    CardType = CardTypes.MifareClassic_4K;
                    break;
                case 0x20:
                    // SAK 0x20 leaves CardType to the ATS comparison.
                    ParseAts();
                    break;
                default:
                    CardType = CardTypes.NA;
                    break;
            }
        }

        /// <summary>
        /// The Cipurse and master-card ATS checks come first. Only if neither matches does byte 10
        /// of the ATS choose the MIFARE Plus variant, and an ATS of 10 bytes or fewer falls through
        /// to NA.
        /// </summary>
        private void ParseAts()
        {
            if (Ats.cmp(Constants.CipurseAts, Constants.CipurseAts.Length))
            {
                CardType = CardTypes.Cipurse;
            }
            else if (Ats.cmp(Constants.MifarePlusMasterAts, Constants.MifarePlusMasterAts.Length))
            {
                CardType = CardTypes.ElroliaMasterCard;
            }
            else
            {
                switch (Ats.Length > 10 ? Ats[10] : (byte)0x00)
                {
                    case 0xC1:
                        CardType = CardTypes.MifarePlus_SE;
                        break;
                    case 0xC7:
                        CardType = CardTypes.MifarePlus_S;
                        break;
                    case 0xD6:
                        CardType = CardTypes.MifarePlus_SX;
                        break;
                    default:
                        CardType = CardTypes.NA;
                        break;
                }
            }
        }

        /// <summary>
        /// Starts from plain Ultralight and only upgrades it. A NotAllowedError reply to the
        /// single-byte 0x60 command keeps the default. An 8-byte reply is classified by its fifth
        /// byte, 0x01 for EV1 and 0x02 for nano, with any other value staying plain. Any other
        /// reply leads to a reconnect by Uid, whose result is ignored, and the two-byte command 1A
        /// 00; a 9-byte answer starting with 0xAF marks Ultralight C.
        /// </summary>
        private CardTypes DetectMifareUltraLight()
        {
            var ret = CardTypes.MifareUltraLight;
            byte[] resp;
            byte[] get_ver = {0x60};
            var status = RawCommand(get_ver, out resp);
            if (Status.NotAllowedError != status)
            // SAK = 00 but GetVersion  command is not supported.
            {
                if (resp is {Length: 8})
                {
                    if (0x01 == resp[4])
                    {
                        ret = CardTypes.MifareUltraLight_EV1;
                    }

                    if (0x02 == resp[4])
                    {
                        ret = CardTypes.MifareUltraLight_nano;
                    }
                }
                else
                {
                    // get_ver is reused as the UID to reselect, then overwritten with the next
                    // command.
                    get_ver = Uid;
                    CardInfo ci;
                    CardConnect(out ci, get_ver);
                    get_ver = new byte[] {0x1A, 0x00};
                    RawCommand(get_ver, out resp);
                    if (resp is {Length: 9} && 0xAF == resp[0])
                    {
                        ret = CardTypes.MifareUltraLight_C;
                    }
                }
            // if the card is direct accessable we hope the card to answer that 1A 00 is a valid 3DES authentication command
            }

            return ret;
        }

        private static class Nested
        {
            /// <summary>
            /// Field initializer of the nested static class, read only through Instance.
            /// </summary>
            internal static readonly CardDetector instance = new();
        }
    }
}
