# NATI_BETA_SUPPORT.ps1: suporte das funcoes beta da NATI.
