/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace Calnorex.Joymsg.Interface {
	internal class Global {
		public Global() {

		}
	}
}
