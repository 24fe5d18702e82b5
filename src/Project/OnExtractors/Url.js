return function (element) { return element.ownerDocument.location.href; };
