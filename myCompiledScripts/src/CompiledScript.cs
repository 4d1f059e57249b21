/*
 * Attribute that tags a script method with a read-only description supplied at construction.
 */
namespace myCompiledScripts
{
	public class CompiledScript : System.Attribute
	{
		private string description;
		public CompiledScript( string description )
		{
			this.description = description;
		}
		public string Description
		{
			get { return description; }
		}
	}
}
