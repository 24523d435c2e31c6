/*
 * Card families the library tells apart; NA is the first member, so it has the value 0 and is the
 * enum's default.
 */
namespace TorveRel.Cards
{
    public enum CardTypes
    {
        NA,
        Cipurse,
        MifarePlus,
        MifarePlus_S,
        MifarePlus_SE,
        MifarePlus_SX,
        MifareClassic,
        MifareClassic_Mini,
        MifareClassic_1K,
        MifareClassic_4K,
        MifareUltraLight,
        MifareUltraLight_EV1,
        MifareUltraLight_nano,
        MifareUltraLight_C,
        Temic,
        ElroliaMasterCard
    }
}
