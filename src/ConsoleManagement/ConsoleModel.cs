/*
 * Declares the console's model bound to ConsoleManager; it adds no state.
 */
namespace Synotia.JediArena.Runtime.ConsoleManagement
{
    public class ConsoleModel : Model<ConsoleManager>
    {
        
    }
}
