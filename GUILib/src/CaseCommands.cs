/*
 * Declares static routed commands for case handling that command sources and command bindings can
 * refer to; a RoutedCommand holds no logic of its own, so the work runs in whichever
 * CommandBinding in the element tree handles it.
 */
using System.Windows.Input;

namespace GUILib
{
	//
	// RoutedCommands for case management
	//
    public class CaseCommands
    {
        /// <summary>
        /// Each field is created once when the class is first used, and handlers are matched by
        /// command instance, so every binding and source must refer to the same field.
        /// </summary>
        public static RoutedCommand ChangeCaseDetailsCommand = new RoutedCommand();
        public static RoutedCommand NewCaseCommand  = new RoutedCommand();
        public static RoutedCommand NewCaseForCurrentDeviceCommand  = new RoutedCommand();
        public static RoutedCommand OpenCaseCommand = new RoutedCommand();
        public static RoutedCommand MergeWithCaseCommand = new RoutedCommand();
        public static RoutedCommand CloseCaseCommand = new RoutedCommand();
        public static RoutedCommand OpenContainingFolder = new RoutedCommand();
        public static RoutedCommand SetupRepositoriesCommand = new RoutedCommand();
        public static RoutedCommand DBConnectionSettingsCommand = new RoutedCommand();
        public static RoutedCommand ClearHistoryCommand = new RoutedCommand();
        public static RoutedCommand ExperienceImprovementCommand = new RoutedCommand();
    }
}
