# NATI_ACCOUNTS.ps1: contas do usuario conectadas a NATI.
