# NATI_EXECUTION_GATE_V6.ps1: portao que autoriza a execucao de acoes da NATI.
