/*
 * Runs the states of an owner T: a global state and a current state. A change calls Exit on the
 * old state, then Enter on the new one; null leaves no state. update calls the global state's
 * Excute, then the current one's.
 */
namespace GalnoZo
{
    public class StateMachine<T>
    {
        private T m_owner;
        private State<T> m_current_state = null;
        private State<T> m_global_state = null;

        public StateMachine(T owner)
        {
            m_owner = owner;
        }

        public void change_state(State<T> state)
        {
            if (m_current_state != null)
                m_current_state.Exit(m_owner);
            m_current_state = state;
            if (m_current_state != null)
                m_current_state.Enter(m_owner);
        }

        public void change_global_state(State<T> state)
        {
            if (m_global_state != null)
                m_global_state.Exit(m_owner);
            m_global_state = state;
            if (m_global_state != null)
                m_global_state.Enter(m_owner);
        }

        public void update()
        {
            if (m_global_state != null)
                m_global_state.Excute(m_owner);
            if (m_current_state != null)
                m_current_state.Excute(m_owner);
        }
    }
}
