# NATI_LOCAL_AGENT_V2.ps1: agente local da NATI.
