/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Untitled.Core.Classes
{
    class Firewall_Handler
    {

        public Firewall_Handler()
        {
        }

    }

}
