using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace FENTAREN.Navisworks.ElementIdGrabber {

	/// <summary>
	/// Ids of buttons that already exist on Navisworks' own ribbon, and the
	/// means to press them by id.
	/// </summary>
	internal static class RibbonCommands {

		public const string SectionMove = "RoamerGUI_OM_SECTION_TRANSLATE";
		public const string SectionRotate = "RoamerGUI_OM_SECTION_ROTATE";
		public const string SectionScale = "RoamerGUI_OM_SECTION_SCALE";
		public const string SectionFitSelection = "RoamerGUI_OM_SECTION_FIT_SELECTION";

		public const string RedlineColour = "RoamerGUI_REDLINE_COLOUR";
		public const string RedlineThickness = "RoamerGUI_REDLINE_THICKNESS";

		/// <summary>
		/// Find the ribbon button by id and run it, returning null on success or
		/// a short reason if it couldn't.
		///
		/// The button's command handler is tried first, then the button itself;
		/// the button's CommandParameter, or the button where it has none, is
		/// what goes to the command.
		/// </summary>
		public static string Run(string id) {
			object item = Find(id);
			if (item == null) {
				return "Navisworks' " + id + " button wasn't found.";
			}

			object handler = Get(item, "CommandHandler");
			// The handler is tried before the button; a null handler or one without
			// Execute(object) moves on to the button.
			foreach (object candidate in new[] { handler, item }) {
				if (candidate == null) { continue; }

				MethodInfo execute = candidate.GetType().GetMethod("Execute", new[] { typeof(object) });
				MethodInfo canRun  = candidate.GetType().GetMethod("CanExecute", new[] { typeof(object) });
				if (execute == null) { continue; }

				// A CommandParameter of null falls back to the button itself, and the same
				// parameter goes to both CanExecute and Execute.
				object parameter = Get(item, "CommandParameter") ?? item;
				try {
					// When CanExecute says no, the button is not tried as a second candidate, because
					// the tool is off rather than missing.
					if (canRun != null && !(bool)canRun.Invoke(candidate, new[] { parameter })) {
						return "Navisworks has that tool turned off right now.";
					}

					execute.Invoke(candidate, new[] { parameter });
					return null;
				} catch (Exception error) {
					return "Couldn't run Navisworks' " + id + " command: " + (error.InnerException ?? error).Message;
				}
			}

			// Reached only when neither the handler nor the button has Execute(object).
			return "That Navisworks button has no command to run.";
		}

		/// <summary>
		/// Whether the ribbon button is checked.
		///
		/// Null where the question isn't answerable: no ribbon, no such button, or a
		/// button that doesn't expose the state.
		/// </summary>
		public static bool? IsChecked(string id) {
			object item = Find(id);
			object checkedState = item == null ? null : Get(item, "IsChecked");
			// Any non-bool value, including null from a missing property, gives null rather than
			// false.
			if (checkedState is bool isChecked) { return isChecked; }
			return null;
		}

		/// <summary>
		/// Set the markup colour through the ribbon's colour gallery and its
		/// command, returning null on success or a short reason if it couldn't.
		/// </summary>
		public static string SetRedlineColor(Color color) {
			// Several ribbon items can carry the same id, so the gallery is picked out by its type
			// name.
			object gallery = FindAll(RedlineColour).FirstOrDefault(o => o.GetType().Name == "NWRibbonColorGallery");
			MethodInfo setCurrent = gallery?.GetType().GetMethod("SetCurrentColor", new[] { typeof(Color) });
			if (setCurrent == null) {
				return "Navisworks' markup color control wasn't found.";
			}

			try {
				// The command runs before the swatch is updated, so when the command throws, the
				// swatch keeps its old colour and the catch below reports the failure.
				string outcome = RunColorCommand(gallery, color);

				// Show the colour on the gallery's swatch.
				setCurrent.Invoke(gallery, new object[] { color });
				return outcome;
			} catch (Exception error) {
				// Reflection wraps the called method's exception in a TargetInvocationException,
				// so the inner message is the one worth showing.
				return "Couldn't set the markup color: " + (error.InnerException ?? error).Message;
			}
		}

		/// <summary>
		/// Look up Navisworks' markup colour command and execute it with the colour.
		/// Returns null when that ran, or a short reason why only the swatch changed.
		/// </summary>
		private static string RunColorCommand(object gallery, Color color) {
			// Looked up among already loaded assemblies, so this yields null until that assembly
			// is loaded, and the caller then reports that only the swatch changed.
			Type commandManager = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a.GetName().Name.Equals("navisworks.gui.generic", StringComparison.OrdinalIgnoreCase))
				.Select(a => a.GetType("Autodesk.Navisworks.Gui.Command.CommandManager"))
				.FirstOrDefault(t => t != null);

			object command = commandManager?.GetMethod("FindCommand",
					BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null)
				?.Invoke(null, new object[] { RedlineColour });

			if (command == null) { return "Navisworks' markup color command wasn't found, so only the swatch changed."; }

			// The Execute taking a sender, a colour and a third argument, looked for on
			// the command's interfaces and then on its own type.
			MethodInfo execute = command.GetType().GetInterfaces().Concat(new[] { command.GetType() })
				.SelectMany(t => t.GetMethods())
				.FirstOrDefault(m => m.Name == "Execute" && m.GetParameters().Length == 3
					&& m.GetParameters()[1].ParameterType == typeof(Color));

			if (execute == null) { return "Navisworks' markup color command has an unexpected shape, so only the swatch changed."; }

			// The third Execute parameter is an enum whose type is read from the method itself, so
			// the value 1024 is converted to that enum type rather than passed as an int; Invoke
			// would reject a plain int there.
			object setAll = Enum.ToObject(execute.GetParameters()[2].ParameterType, 1024);
			execute.Invoke(command, new object[] { gallery, color, setAll });
			return null;
		}

		/// <summary>
		/// Set the markup thickness through Navisworks' own spinner control.
		/// </summary>
		public static string SetRedlineThickness(int thickness) {
			object spinner = FindAll(RedlineThickness).FirstOrDefault(o => o.GetType().Name == "NWRibbonIntSpinner");
			MethodInfo onExecute = spinner?.GetType().GetMethod("OnExecute", new[] { typeof(int) });
			if (onExecute == null) {
				return "Navisworks' markup thickness control wasn't found.";
			}

			try {
				onExecute.Invoke(spinner, new object[] { thickness });
				return null;
			} catch (Exception error) {
				return "Couldn't set the markup thickness: " + (error.InnerException ?? error).Message;
			}
		}

		/// <summary>
		/// The markup colour the ribbon's gallery currently shows, or null where
		/// that can't be read.
		/// </summary>
		public static Color? GetRedlineColor() {
			object gallery = FindAll(RedlineColour).FirstOrDefault(o => o.GetType().Name == "NWRibbonColorGallery");
			// Get returns null for a null object, so a missing gallery or Current falls through to
			// null here.
			object current = Get(Get(gallery, "Current"), "Color");
			if (current is Color color) { return color; }
			return null;
		}

		/// <summary>
		/// The markup thickness Navisworks is currently set to, or null where that
		/// can't be read.
		/// </summary>
		public static int? GetRedlineThickness() {
			object spinner = FindAll(RedlineThickness).FirstOrDefault(o => o.GetType().Name == "NWRibbonIntSpinner");
			object value = Get(spinner, "Value");
			// Convert throws on values it can't turn into an int, such as one outside Int32's
			// range; those read as null.
			try { return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture); }
			catch { return null; }
		}

		/// <summary>
		/// Every item on the ribbon carrying this id, found by walking each tab's
		/// panels and their nested items.
		/// </summary>
		private static List<object> FindAll(string id) {
			List<object> found = new List<object>();
			try {
				IEnumerable tabs = Get(Ribbon(), "Tabs") as IEnumerable;
				if (tabs == null) { return found; }

				foreach (object tab in tabs) {
					IEnumerable panels = Get(tab, "Panels") as IEnumerable;
					if (panels == null) { continue; }

					foreach (object panel in panels) {
						IEnumerable items = Get(Get(panel, "Source"), "Items") as IEnumerable;
						Walk(items, id, found, 0);
					}
				}
			} catch { }
			return found;
		}

		private static void Walk(IEnumerable items, string id, List<object> found, int depth) {
			// Depth is capped at 6, so items nested more deeply are never matched.
			if (items == null || depth > 6) { return; }
			foreach (object item in items) {
				if (item == null) { continue; }

				// The match is exact and case-sensitive; an item whose Id isn't a string never
				// matches.
				if (Get(item, "Id") as string == id) { found.Add(item); }
				Walk(Get(item, "Items") as IEnumerable, id, found, depth + 1);
			}
		}

		private static object Ribbon() {
			Type manager = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a.GetName().Name == "AdWindows")
				.Select(a => a.GetType("Autodesk.Windows.ComponentManager"))
				.FirstOrDefault(t => t != null);
			return manager?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
		}

		private static object Find(string id) {
			try {
				object ribbon = Ribbon();
				if (ribbon == null) { return null; }

				MethodInfo findItem = ribbon.GetType().GetMethod("FindItem", new[] { typeof(string), typeof(bool) });
				// The false argument is passed as FindItem's bool parameter; a ribbon without
				// FindItem(string, bool) gives null.
				return findItem?.Invoke(ribbon, new object[] { id, false });
			} catch {
				return null;
			}
		}

		private static object Get(object o, string property) {
			if (o == null) { return null; }
			// Only public instance properties are read; a missing property or a getter that throws
			// gives null.
			try { return o.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance)?.GetValue(o); }
			catch { return null; }
		}
	}
}
