/*
 * Starts the Windows Forms app with SetupForm as the main window.
 */
namespace BradeNia.AgentSetup;
static class Program { [STAThread] static void Main(){ApplicationConfiguration.Initialize();Application.Run(new SetupForm());}}
