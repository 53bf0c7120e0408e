namespace InstallWizard
{
    /// <summary>
    /// A group of wizard pages, chained to the sections before and after it.
    /// </summary>
    public interface IPageSection
    {
        string SectionName { get; set; }
        IPageContainer FirstPage { get; set; }
        IPageContainer ContinuePage { get; set; }
        IPageContainer LastPage { get; set; }
        IPageSection NextSection { get; set; }
        IPageContainer NextPageFallback { get; set; }
        IPageSection PreviousSection { get; set; }
        bool SectionCompleted { get; set; }
    }
}
