/*
 * Exception that keeps a Job and a text joining the caller's message with that job's error
 * message.
 */
#region

using System;

#endregion

namespace TalriRen.HyperV
{
	public class HyperVJobException : Exception
	{
		private string m_exception;
		private Job m_job;

		public string ExceptionStr
		{
			get { return m_exception; }
			set { m_exception = value; }
		}

		public Job Job
		{
			get { return m_job; }
			set { m_job = value; }
		}

		#region Constructors

		public HyperVJobException(string exception, Job job)
		{
			Job = job;
			// job must be non-null, since its ErrorMessage is read here.
			ExceptionStr = exception + " " + job.ErrorMessage;
		}

		#endregion
	}
}
