/*
 * Contracts for long-running operations: the manager starts an action under an optional
 * caller-supplied ID and queries or cancels it by ID, each returning an OperationStatus. The
 * action receives a context carrying its ID, a cancellation token, custom properties and progress
 * reporting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ElteLix.SecurePullPrint.Service
{
	public interface IOperationContext
	{
		Guid OperationId { get; }
		CancellationToken CancellationToken { get; }
		Dictionary<string, string> CustomProperties { get; }

		void Progress(string message, bool suppressCancel = false);
	}

	public interface IOperationManager
	{
		OperationStatus StartOperation(Action<IOperationContext> action, Guid? operationId = null);
		OperationStatus QueryOperation(Guid operationId);
		OperationStatus CancelOperation(Guid operationId);
	}
}
