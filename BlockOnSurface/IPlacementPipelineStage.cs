namespace BlockOnSurface
{
    /// <summary>
    /// A single stage in a placement execution pipeline.
    /// </summary>
    public interface IPlacementPipelineStage
    {
        /// <summary>
        /// Label for the stage only; whether the stage runs is decided by CanExecute, not by this
        /// name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Executes the stage.
        /// </summary>
        void Execute(PlacementPipelineContext context);

        /// <summary>
        /// Returns false to skip this stage.
        /// </summary>
        bool CanExecute(PlacementPipelineContext context);
    }
}
