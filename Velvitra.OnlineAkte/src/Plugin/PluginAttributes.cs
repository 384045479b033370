using System;
using Velvitra.Ext;

namespace Velvitra.OnlineAkte.Plugin
{
	#region ProviderPluginAttribute
	/// <summary>
	/// Beschreibt die ProviderPluginAttribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ProviderPluginAttribute : Attribute
	{
		#region Fields
		private string _strPrefix;
		#endregion

		#region Properties
		public string Prefix
		{
			get { return _strPrefix;}
			set{ _strPrefix = value;}
		}
		#endregion

		#region Constructor
		public ProviderPluginAttribute( string strPrefix )
		{
			if ( strPrefix == null )
				throw new ArgumentNullException( "strPrefix" );

			if ( strPrefix == String.Empty )
				throw new ArgumentException( "Prefix darf nicht leer sein" );

			_strPrefix = strPrefix;
		}
		#endregion
	}
	#endregion

	#region PluginMethodObjAttribute
	/// <summary>
	/// Kennzeichnet eine Plugin-Methode.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PluginMethodObjAttribute : Attribute
	{
		public string Name { get; }

		public PluginMethodObjAttribute()
		{
		}

		public PluginMethodObjAttribute(string Name) : this()
		{
			this.Name = Name;
		}
	}
	#endregion

	#region PluginMethodStrAttribute
	/// <summary>
	/// Kennzeichnet eine Plugin-Methode.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PluginMethodStrAttribute : Attribute
	{
		public string Name { get; }

		public PluginMethodStrAttribute()
		{
		}

		public PluginMethodStrAttribute(string Name) : this()
		{
			this.Name = Name;
		}
	}

	#endregion

	#region PluginInitFunctionAttribute
	/// <summary>
	/// Bezeichnet eine Init-Funktion.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class PluginInitFunctionAttribute : Attribute
	{
		public PluginInitFunctionAttribute()
		{
		}
	}
	#endregion

	#region AllowedRolesAttribute
	/// <summary>
	/// Attribut mit den Rollen, die berechtigt sind, auf eine Methode zuzugreifen.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class AllowedRolesAttribute : Attribute
	{
		#region Private Felder
		private string[] _arRoles;
		#endregion

		#region Properties
		/// <summary>
		/// Rückgabe des Arrays der Rollen.
		/// </summary>
		public string[] Roles
		{
			get { return _arRoles; }
		}
		#endregion

		#region Konstruktor
		/// <remarks>
		/// Konstruktor mit beliebig vielen Rollen.
		/// </remarks>
		/// <param name="arRoles">Rollen, die berechtigt sind, auf 
		/// die Methode, der dieses Attribut zugewiesen wird, zuzugreifen.</param>
		public AllowedRolesAttribute( params string[] arRoles )
		{
			_arRoles = new string[arRoles.Length];
			Array.Copy( arRoles, _arRoles, arRoles.Length );
		}
		#endregion
	}
	#endregion
}
