(function(){var n=document.getElementById('txtBeyannameNo');if(n)n.value=__NO__;return !!n;})()
