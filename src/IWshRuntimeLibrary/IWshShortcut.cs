using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;

namespace IWshRuntimeLibrary
{

	/// <summary>
	///    The Shortcut Object creates a new shortcut and defines its properties.</summary>

	[ComImport(), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), TypeLibType(4304), DefaultMember("FullName")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IWshShortcut
	{
		/// <summary>
		///    Specifies the full path and file name for the shortcut</summary>

		[DispId(0)]
		string FullName
		{
			// Each DispId must match the type library, since late-bound calls are dispatched by
			// id.
			[DispId(0),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		///    Specifies the command-line arguments for the shortcut</summary>

		[DispId(1000)]
		string Arguments
		{
			[DispId(1000),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.BStr)]
			get;

			// Strings cross as BSTR in both directions.
			[DispId(1000),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][param: MarshalAs(UnmanagedType.BStr), In]
			set;
		}

		/// <summary>
		///    Specifies the shortcut icon's location</summary>

		[DispId(1003)]
		string IconLocation
		{
			[DispId(1003),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.BStr)]
			get;

			[DispId(1003),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][param: MarshalAs(UnmanagedType.BStr), In]
			set;
		}

		/// <summary>
		///    Specifies the shortcut's target path</summary>

		[DispId(1005)]
		string TargetPath
		{
			[DispId(1005),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.BStr)]
			get;

			[DispId(1005),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][param: MarshalAs(UnmanagedType.BStr), In]
			set;
		}

		/// <summary>
		///    Specifies the shortcut's working directory path</summary>

		[DispId(1007)]
		string WorkingDirectory
		{
			[DispId(1007),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.BStr)]
			get;

			[DispId(1007),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][param: MarshalAs(UnmanagedType.BStr), In]
			set;
		}

		/// <summary>
		///    Saves the Shortcut object</summary>

		[DispId(2001),MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		void Save();
	}

}
