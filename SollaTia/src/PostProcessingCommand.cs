/*
 * Holds one follow-up action and its restart options, and carries the action out when Execute is
 * called: None does nothing, Restart relaunches the current App with the stored arguments and
 * elevation flag, Update hands off to WireSockAppManager.Current, and Shutdown closes the App.
 */
using System;

namespace SollaTia
{
    public class PostProcessingCommand
    {
        public PostProcessingCommand(PostProcessingCommandType type, string restartArgs = null, bool restartWithElevation = false)
        {
            Type = type;
            RestartArgs = restartArgs;
            RestartWithElevation = restartWithElevation;
        }

        /// <summary>
        /// Set once in the constructor; the two restart properties below are read only in the
        /// Restart case.
        /// </summary>
        private PostProcessingCommandType Type { get; }
        
        private string RestartArgs { get; }
        
        private bool RestartWithElevation { get; }

        public void Execute()
        {
            switch (Type)
            {
                case PostProcessingCommandType.None:
                    break;
                case PostProcessingCommandType.Restart:
                    Restart();
                    break;
                case PostProcessingCommandType.Update:
                    UpdateAndRestart();
                    break;
                case PostProcessingCommandType.Shutdown:
                    Shutdown();
                    break;
                default:
                    // Reached only for a value outside the four named members, such as an integer
                    // cast to the enum.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void UpdateAndRestart()
        {
            WireSockAppManager.Current.StartUpdateAndShutdown();
        }

        private void Restart()
        {
            ((App)System.Windows.Application.Current).RestartApp(RestartArgs, RestartWithElevation, false);
        }
        
        private void Shutdown()
        {
            ((App)System.Windows.Application.Current).Shutdown();
        }
    }
}
