namespace CyleMex.Model
{
    /// <summary>
    /// The status contract. Hooks see the status instance. ModifyInput is
    /// a pure input transformer — it never touches state.
    /// </summary>
    public interface IStatusBehaviour
    {
        /// <summary>
        /// OnApply, OnTick and OnExpire bracket a status's life; ModifyInput edits the frame in
        /// place through ref.
        /// </summary>
        void OnApply(StatusInstance s);

        void OnTick(StatusInstance s);

        void OnExpire(StatusInstance s);

        void ModifyInput(StatusInstance s, ref InputFrame input);
    }
}
