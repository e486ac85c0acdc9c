/*
 * Reports problems to Problems subscribers; the string and exception overloads each build an
 * IProblem and pass it through the IProblem overload.
 */
using System;
using FrameworkExtensions;

namespace IxsaLor
{
	partial class Application : IProblemSource
	{
		public event Action<IProblem> Problems;

		protected void OnProblem(IProblem problem)
		{
			this.Problems.Fire(problem);
		}

		protected void OnProblem(string message)
		{
			this.OnProblem(new Problem { Message = message });
		}

		protected void OnProblem(Exception e, string message = null, object subject = null)
		{
			this.OnProblem(e.ToProblem(message, subject));
		}
	}
}
