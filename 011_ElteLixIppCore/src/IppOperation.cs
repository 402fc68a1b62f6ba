namespace ElteLix.IppCore
{
    /// <summary>
    /// Operation ids written as the 16-bit operation field of requests.
    /// </summary>
    public enum IppOperation : short
    {
        Reserved0 = 0x0000,                         /* Reserved for future assignment */
        Reserved1 = 0x0001,                         /* Reserved for future assignment */
        PrintJob = 0x0002,                          /* Print a single file */
        PrintUri = 0x0003,                          /* Print a single URI */
        ValidateJob = 0x0004,                       /* Validate job values prior to submission */
        CreateJob = 0x0005,                         /* Create an empty print job */
        SendDocument = 0x0006,                      /* Add a file to a job */
        SendUri = 0x0007,                           /* Add a URI to a job */
        CancelJob = 0x0008,                         /* Cancel a job */
        GetJobAttributes = 0x0009,                  /* Get job attributes */
        GetJobs = 0x000A,                           /* Get a list of jobs */
        GetPrinterAttributes = 0x000B,              /* Get printer attributes */
        HoldJob = 0x000C,                           /* Hold a job for printing */
        ReleaseJob = 0x000D,                        /* Release a job for printing */
        RestartJob = 0x000E,                        /* Restart a job */
        ReservedForFuture = 0x000F,                 /* Reserved for a future operation */
        PausePrinter = 0x0010,                      /* Stop a printer */
        ResumePrinter = 0x0011,                     /* Start a printer */
        PurgeJobs = 0x0012,                         /* Delete all jobs */
        SetPrinterAttributes = 0x0013,              /* Set printer attribute values */
        SetJobAttributes = 0x0014,                  /* Set job attribute values */
        GetPrinterSupportedValues = 0x0015,         /* Get values supported by a printer and/or job for the specified attributes */
        CreatePrinterSubscriptions = 0x0016,        /* Create one of more event subscriptions for a printer */
        CreateJobSubscriptions = 0x0017,            /* Create one of more event subscriptions for a job */
        GetSubscriptionAttributes = 0x0018,         /* Get attributes for a subscription */
        GetSubscriptions = 0x0019,                  /* Get attributes for " many " subscriptions */
        RenewSubscription = 0x001A,                 /* Renew a subscription */
        CancelSubscription = 0x001B,                /* Cancel a subscription */
        GetNotifications = 0x001C,                  /* Get notification events */
        EnablePrinter = 0x0022,                     /* Start a printer */
        DisablePrinter = 0x0023,                    /* Stop a printer */
        PausePrinterAfterCurrentJob = 0x0024,       /* This IPP operation is equivalent to the "Pause-Jobs" IPP operation, except that this operation MUST block until the printer reaches the paused state */
        HoldNewJobs = 0x0025,                       /* This IPP operation holds all new and pending jobs */
        ReleaseHeldNewJobs = 0x0026,                /* This IPP operation releases any pending or new jobs that have been placed on hold */
        DeactivatePrinter = 0x0027,                 /* This IPP operation deactivates a printer from the administrator's perspective. This IPP operation is equivalent to the "Disable-Printer" IPP operation, except that... */
        ActivatePrinter = 0x0028,                   /* This IPP operation activates a printer from the administrator's perspective. To be activated, the printer object MUST also be in the idle or processing state. */
        RestartPrinter = 0x0029,                    /* This IPP operation repeats the printer initialization sequence for the printer. */
        ShutdownPrinter = 0x002A,                   /* This IPP operation shuts down the printer hardware, if supported. The printer will transition through the standard states: "3 = 'idle'", "4 = 'processing'", "5 = 'stopped'" and "6 = 'shutdown'". In the... */
        StartupPrinter = 0x002B,                    /* This IPP operation starts up the printer hardware, if supported, and then restarts the printer.  The printer will transition through the standard states in reverse from the Shutdown-Printer operation - ... */
        ReprocessJob = 0x002C,                      /* Reprocess a job */
        CancelCurrentJob = 0x002D,                  /* Cancel the current job */
        SuspendCurrentJob = 0x002E,                 /* Suspend the current job */
        ResumeJob = 0x002F,                         /* Resume a suspended job */
        PromoteJob = 0x0030,                        /* This IPP operation increases the priority of the selected job(s) such that the selected job will be scheduled after the job that is currently being scheduled as well as other jobs which have been promoted to the top of the queue, if the printer supports it and if it is still NOT processing the targeted job(s).  This IPP operation only can promote jobs which are pending, pending-held, or processing-stopped to be scheduled after the currently processing job and other promoted jobs. The promoted job(s) will NOT be affected if the printer has already processed the job(s). */
        ScheduleJobAfter = 0x0031,                  /* This IPP operation schedules the selected job(s) "so that it (they are) is (are) finished before the specified job, regardless of time or priority...". */
        CancelDocument = 0x0033,                    /* This IPP operation cancels a document in a non-IPP/1.0 job object. This IPP operation is equivalent to Cancel-Job except that it operates on a document rather than on the job as a whole. */
        GetDocumentAttributes = 0x0034,             /* This IPP operation gets all the attributes (Job Description, Document Description, and Status) about a document in a job object. This IPP operation is equivalent to Get-Job-Attributes except that it operates on a document and job object rather than on just a job object. */
        GetDocuments = 0x0035,                      /* This IPP operation gets all the documents and their attribute values (Job Description, Document Description, and Status) within a non-IPP/1.0 job object. This IPP operation is equivalent to Get- Jobs except that it operates on a job object's documents rather than just jobs. */
        DeleteDocument = 0x0036,                    /* This IPP operation deletes a document in a non-IPP/1.0 job object. This IPP operation is equivalent to Cancel-Document except that physically removes documents from the job rather than just canceling them. */
        SetDocumentAttributes = 0x0037,             /* This IPP operation sets attributes on a document in a job object.  It MUST be applied to "Pending" Documents.  It MAY also apply to a"Held" Documents. This IPP operation is equivalent to Set-Job- Attributes except that it operates on a document and job object rather than on just a job object. */
        CancelJobs = 0x0038,                        /* This IPP operation stops and cancels all jobs regardless of the jobs' owner.  By default, the IPP/1.1 Printer will only cancel jobs that are "Pending", "Processing", "Processing-Stopped", or "Pending-Held".Jobs that are "Completed", "Canceled", or "Aborted" MUST NOT be canceled or deleted. */
        CancelMyJobs = 0x0039,                      /* This IPP operation is the same as Cancel-Jobs except that this IPP operation cancels only the jobs belonging to the IPP client making the IPP request, as identified by the requesting- user-name operation attribute and possibly authenticated id. */
        ResubmitJob = 0x003A,                       /* This IPP operations is defined in the IPP/1.1 Document Object Model [RFC2911] and normative behaviours in Client/Printer Conformance. */
        CloseJob = 0x003B,                          /* This IPP operation closes a job object which was created using IPP operation "Create-Job" on which all documents have completed transfer. */
        IdentifyPrinter = 0x003C,                   /* This IPP operation causes an identify-Printer-request event to be generated. */
        ValidateDocument = 0x003D,                  /* Validate document to be printed. */
        AddDocumentImages = 0x003E,                 /* This IPP operation adds a number of image data in a 'Document Object' to a 'Job Object'. */
        AcknowledgeDocument = 0x003F,               /* This operation acknowledges the transport status of document data sent to a Document Object. After all document data has been sent, processed and received successfully. */
        AcknowledgeIdentifyPrinter = 0x0040,        /* This operation acknowledges a 'IdentifyPrinter' request. */
        AcknowledgeJob = 0x0041,                    /* This operation acknowledges the transport status of either a partial job or the entire document data sent to a Job Object. */
        FetchDocument = 0x0042,                     /* This operation allows Ipp client to fetch document data from Printer via Ipp. */
        FetchJob = 0x0043,                          /* This operation allows Ipp client to fetch job data from Printer via Ipp. */
        GetOutputDeviceAttributes = 0x0044,         /* This operation allows Ipp client to fetch output device attribute from Printer via Ipp. */
        UpdateActiveJobs = 0x0045,                  /* Used by an Output Device to update the attributes of the Job Objects that correspond to jobs that are ready to be printed or being printed by the Output Device. */
        DeregisterOutputDevice = 0x0046,            /* Used by an Output Device to deregister itself from the Printer. */
        UpdateDocumentStatus = 0x0047,              /* Used by an Output Device to update the attributes of Document Objects*that correspond to documents that are being printed by the Output Device. */
        UpdateJobStatus = 0x0048,                   /* This operation is sent from the Output Device to the Printer to update the attributes of Job Objects that correspond to jobs that are being printed by the Output Device. */
        UpdateOutputDeviceAttributes = 0x0049,      /* This operation is sent from the Output Device to the Printer to update:(1) PDL definitions in any one of the following:      ppd    @PPD::<ppd file name>     ppdGzip    @PPD::<gzip ppd file Name>     ippXml    @PPD::<ipp xml formatted file Name>(2) the operational state of the Output Device using the Printer object attribute 'output-device-state' (type1 enum) and 'output-device-state-reasons'(1setOf type2 enum).Output Device MAY optionally include one or more 'printer-resolution-supported' attribute and 'pdl-override-supported' attribute.This data is referenced by the 'Get-Output-Device-Attributes' operation. */
        /// <summary>
        /// This is 0x004A; 0x0032 and 0x001D through 0x0021 have no member here.
        /// </summary>
        GetNextDocumentData = 0x004a
    }
}
