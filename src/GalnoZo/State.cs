/*
 * Base for the states of an owner T; Enter, Excute and Exit default to doing nothing.
 */
namespace GalnoZo
{
    public class State<T>
    {

        virtual public void Enter(T owner)
        {
        }

        virtual public void Excute(T owner)
        {
        }

        virtual public void Exit(T owner)
        {
        }
    }
}
