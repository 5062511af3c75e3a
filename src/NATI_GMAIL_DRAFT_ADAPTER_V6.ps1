# NATI_GMAIL_DRAFT_ADAPTER_V6.ps1: adaptador de rascunhos do Gmail.
