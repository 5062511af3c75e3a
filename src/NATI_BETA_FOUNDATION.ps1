# NATI_BETA_FOUNDATION.ps1: base das funcoes beta da NATI.
