using System;
using System.Runtime.Serialization;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain {
	/// <summary>
	/// Constructors that take no status code leave StatusCode at 0. StatusCode is read-only, so it
	/// can only be set by the constructors that accept one.
	/// </summary>
	[Serializable()]
	public class O3AppException : Exception {
		/// <summary>
		///*** Status Code: 状态码
		/// </summary>
		public int StatusCode { get; }

		/// <summary>
		///*** Addition Msg: 附件信息
		/// </summary>
		public object Additional { get; set; }

		public O3AppException() : base() {
		}
		public O3AppException(string message) : base(message) {
		}
		public O3AppException(string message, Exception inner) : base(message, inner) {
		}
		/// <summary>
		/// Protected serialization constructor, kept with [Serializable] so the exception can be
		/// rebuilt from SerializationInfo. It sets only the base Exception state.
		/// </summary>
		protected O3AppException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		/// <summary>
		///*** Error Message: 错误消息
		/// </summary>
		public O3AppException(string message, int statusCode) : base(message) {
			// This and the overload below are the only places StatusCode is assigned.
			StatusCode = statusCode;
		}

		/// <summary>
		///*** Error Message: 错误消息
		/// </summary>
		public O3AppException(string message, int statusCode, Exception inner) : base(message, inner) {
			// The inner exception is kept as InnerException while the status code travels
			// alongside it.
			StatusCode = statusCode;
		}

		/// <summary>
		///*** Error Enum: 枚举异常信息――状态码，结果集
		/// </summary>
		public O3AppException(Enum @enum) : this(@enum.GetDesc(), @enum.ToInt32()) { }

		/// <summary>
		///*** Error Enum: 枚举异常信息――状态码，结果集
		/// </summary>
		public O3AppException(Enum @enum, Exception inner) : this(@enum.GetDesc(), @enum.ToInt32(), inner) { }
	}
}
