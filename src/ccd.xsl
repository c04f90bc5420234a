<?xml version="1.0"?>
<!-- Shows a C32 (HL7 CDA) document: its title, the patient's name and each section's title and text. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:h="urn:hl7-org:v3" exclude-result-prefixes="h">
	<xsl:output method="html"/>
	<xsl:template match="/h:ClinicalDocument">
		<html>
			<head><title><xsl:value-of select="h:title"/></title></head>
			<body>
				<h1><xsl:value-of select="h:title"/></h1>
				<p>Patient:<xsl:for-each select="h:recordTarget/h:patientRole/h:patient/h:name/*"><xsl:text> </xsl:text><xsl:value-of select="."/></xsl:for-each></p>
				<xsl:for-each select="h:component/h:structuredBody/h:component/h:section">
					<h2><xsl:value-of select="h:title"/></h2>
					<p><xsl:value-of select="h:text"/></p>
				</xsl:for-each>
			</body>
		</html>
	</xsl:template>
</xsl:stylesheet>
