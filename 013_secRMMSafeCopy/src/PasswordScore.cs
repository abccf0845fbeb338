/*
 * Password strength ranks from Blank (0) to VeryStrong (5).
 */
namespace secRMMSafeCopy
{
    public enum PasswordScore
    {
        Blank = 0,
        VeryWeak = 1,
        Weak = 2,
        Medium = 3,
        Strong = 4,
        VeryStrong = 5,
    }
}
