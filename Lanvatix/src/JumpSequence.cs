/*
 * Steps a wrapping jump counter that skips zero and orders two counter values by their wrapped
 * distance.
 */
namespace Lanvatix {
public static class JumpSequence {
    public static uint Next(uint value) { return value == uint.MaxValue ? 1U : value + 1U; }

    public static bool IsNewer(uint value, uint previous) {
        // The unsigned subtraction wraps, so IsNewer(1, uint.MaxValue) sees a distance of 2 and
        // returns true.
        return value != 0U && value != previous && value - previous < 0x80000000U;
    }
}
}
