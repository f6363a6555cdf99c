/*
 * Maps an Editability value to whether it allows editing: ReadOnly and Disabled do not, and every
 * other value does.
 */
namespace FensaFen.UI
{
    public class EditabilityFns
    {
        private EditabilityFns()
        {
        }

        public static bool IsEditable(Editability pEditability)
        {
            switch (pEditability)
            {
                case Editability.ReadOnly:
                    return false;

                case Editability.Disabled:
                    return false;
            }
            return true;
        }
    }
}
