using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace NetFwTypeLib
{

	/// <summary>
	/// The action to take on traffic that matches the rule.
	/// </summary>
	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
	public enum NET_FW_ACTION_
	{
		/// <summary>
		/// These values go to the firewall API unchanged, so they must keep its numbering: block is
		/// 0 and allow is 1.
		/// </summary>
		NET_FW_ACTION_BLOCK = 0,
		NET_FW_ACTION_ALLOW = 1,
		NET_FW_ACTION_MAX = 2,
	}

	/// <summary>
	/// A firewall rule that may be added to the firewall policy in order to create exceptions to it.
	/// </summary>
	[Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeIdentifier]
	public interface INetFwRule
	{
		/// <summary>
		/// The name of the firewall rule.
		/// </summary>
		[DispId(1)]
		string Name
		{
			// Each DispId must equal the id the firewall type library gives this member. The
			// getter and setter of a property share the same id.
			[DispId(1)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(1)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// A localizable string that describes the firewall rule.
		/// </summary>
		[DispId(2)]
		string Description
		{
			[DispId(2)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(2)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}
        
		/// <summary>
		/// The absolute path to an application that will match traffic for this firewall rule. A
		/// value of "*" matches traffic for all applications.
		/// </summary>
		[DispId(3)]
		string ApplicationName
		{
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(3)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// A comma-separated string that specifies the allowed interface types of traffic for this firewall rule.
		/// </summary>
		[DispId(13)]
		string InterfaceTypes
		{
			[DispId(13)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(13)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// A boolean value that specifies if the firewall rule is currently enabled. A value of TRUE
		/// specifies that this rule is currently enabled. A value of FALSE specifies that this rule
		/// is currently disabled.
		/// </summary>
		[DispId(14)]
		bool Enabled
		{
			// When this is false, the rule stays in the policy but does not act on traffic.
			[DispId(14)]
			get;
			[DispId(14)]
			[param: In]
			set;
		}

		/// <summary>
		/// A value of type NET_FW_ACTION_ that specifies what action is taken on traffic that matches
		/// this firewall rule; either NET_FW_ACTION_BLOCK or NET_FW_ACTION_ALLOW.
		/// </summary>
		[DispId(18)]
		NET_FW_ACTION_ Action
		{
			[DispId(18)]
			get;
			[DispId(18)]
			[param: In]
			set;
		}
	}

	/// <summary>
	/// A collection of firewall rules.
	/// </summary>
	[Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeIdentifier]
	public interface INetFwRules : System.Collections.IEnumerable 
	{
		/// <summary>
		/// Adds a firewall rule to the collection.
		/// </summary>
		/// <param name="rule">
		/// [in] The <see cref="INetFwRule"/> interface of the firewall rule to add. 
		/// </param>
		[DispId(2)]
		void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

		/// <summary>
		/// -4 is the standard COM id for the enumerator member. The custom marshaler wraps the
		/// returned COM enumerator as an IEnumerator, which lets foreach walk Rules.
		/// </summary>
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new System.Collections.IEnumerator GetEnumerator();
		}

	/// <summary>
	/// The Windows Firewall manager, created from the HNetCfg.FwMgr class. No member of it is called.
	/// </summary>
	[Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeIdentifier]
	public interface INetFwMgr
	{
	}

	/// <summary>
	/// The primary interface used to access the computers firewall policy.
	/// </summary>
	[Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeIdentifier]
	public interface INetFwPolicy2
	{
		/// <summary>
		/// The INetFwRules interface of the computers firewall policy.
		/// </summary>
		INetFwRules Rules
		{
			// Rules is read-only. New rules are added through the collection's Add method, not by
			// replacing the collection.
			[DispId(7)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

}
