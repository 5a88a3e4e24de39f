internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before any form is created; these settings apply to the whole process.
    /// </summary>
    public static void Initialize()
    {
        global::System.Windows.Forms.Application.EnableVisualStyles();
        global::System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
