/*
 * A two-valued answer; Yes is 0, so default(YesNo) is Yes, not No.
 */
namespace HandHeldApp
{
    public enum YesNo
    {
        Yes,
        No
    }
}
